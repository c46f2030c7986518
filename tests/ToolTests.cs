/*
 * Checks three tool tweaks in the live game that the "game" collection shares. The first is
 * repairing at a crafting station when the player interacts. The second is the key that swaps the
 * hammer between repair and the last piece. The third is the camera limit for a ship passenger.
 * Each fact builds what it needs (a workbench with damaged items, the hammer, or a ship with a
 * seat) and removes it in a finally block, switch included.
 */
using UnityEngine;
using Xunit;

namespace FenbeTec.Tests
{
    // Auto repair, the repair key and passenger zoom.
    [Collection("game")]
    public class ToolTests
    {
        public ToolTests(GameFixture game) { }

        [Fact]
        public void AutoRepairMendsWhatTheStationCouldRepair()
        {
            GameObject bench = World.Spawn("piece_workbench", Play.Me.transform.position + Vector3.forward * 2f);
            CraftingStation station = bench.GetComponent<CraftingStation>();
            Inventory bag = Play.Me.GetInventory();
            ItemDrop.ItemData axe = bag.AddItem("AxeFlint", 1, 1, 0, 0L, "", false, false);
            ItemDrop.ItemData sword = bag.AddItem("SwordIron", 1, 1, 0, 0L, "", false, false);
            ItemDrop.ItemData tunic = bag.AddItem("ArmorLeatherChest", 1, 1, 0, 0L, "", false, false);
            // A durability of 10 marks all three items as damaged.
            foreach (ItemDrop.ItemData i in new[] { axe, sword, tunic }) i.m_durability = 10f;
            float crafting = Play.Me.GetSkills().GetSkillLevel(Skills.SkillType.Crafting);
            try
            {
                Features.AutoRepair.Value = false;
                // With auto repair off, an interact leaves the axe as it is.
                station.Interact(Play.Me, false, false);
                Assert.Equal(10f, axe.m_durability);
                Features.AutoRepair.Value = true;
                // An interact with the second argument set also leaves the axe alone, so only the
                // plain interact repairs.
                station.Interact(Play.Me, true, false);
                Assert.Equal(10f, axe.m_durability);
                station.Interact(Play.Me, false, false);
                // A plain interact repairs one item, the axe, while the sword and tunic stay at
                // 10.
                Assert.Equal(1, CraftingStation_Interact_Repair.LastRepaired);
                Assert.Equal(axe.GetMaxDurability(), axe.m_durability);
                Assert.Equal(10f, sword.m_durability);
                Assert.Equal(10f, tunic.m_durability);
                // The repair raises the Crafting skill above its starting level.
                Assert.True(Play.Me.GetSkills().GetSkillLevel(Skills.SkillType.Crafting) > crafting);
            }
            finally
            {
                Features.AutoRepair.Value = true;
                // Hide closes any inventory the interacts may have opened.
                InventoryGui.instance.Hide();
                foreach (ItemDrop.ItemData i in new[] { axe, sword, tunic }) bag.RemoveItem(i);
                Object.Destroy(bench);
            }
        }

        [Fact]
        public void RepairKeyPicksRepairAndGoesBack()
        {
            ItemDrop.ItemData hammer = Play.Equip("Hammer");
            Piece wall = Play.PieceOf(hammer, "woodwall");
            try
            {
                Assert.True(Play.Me.SetSelectedPiece(wall));
                // BackQuote switches to repair and shows "Repair"; the second press goes back to
                // the wood wall and shows its name.
                Play.Press(KeyCode.BackQuote);
                Assert.True(Play.Me.InRepairMode());
                Assert.Equal("Repair", Play.LastMessage);
                Play.Press(KeyCode.BackQuote);
                Assert.Same(wall, Play.Me.GetSelectedPiece());
                Assert.Equal("Wood wall", Play.LastMessage);
                // While chat has focus the key is ignored, and with its switch off it does
                // nothing.
                Chat.instance.m_focused = true;
                Play.Press(KeyCode.BackQuote);
                Assert.Same(wall, Play.Me.GetSelectedPiece());
                Chat.instance.m_focused = false;
                Features.RepairKey.Value = false;
                Play.Press(KeyCode.BackQuote);
                Assert.Same(wall, Play.Me.GetSelectedPiece());
            }
            finally { Chat.instance.m_focused = false; Features.RepairKey.Value = true; Play.PutAway(hammer); }
        }

        static float ZoomedOut()
        {
            // A scroll of -100 reaches past any limit, so the distance after one frame is the
            // limit itself.
            ZInput.SetScroll(-100f);
            Play.Frames();
            return GameCamera.instance.m_distance;
        }

        [Fact]
        public void PassengerZoomsOutAsFarAsTheHelmsman()
        {
            GameCamera cam = GameCamera.instance;
            var ship = new GameObject("karve");
            ship.AddComponent<Ship>();
            var seat = new GameObject("seat");
            seat.transform.SetParent(ship.transform, false);
            try
            {
                // Sitting on a seat under a Ship lets a passenger zoom out to the boat distance
                // instead of the normal 6.
                Play.Me.AttachStart(seat.transform, true);
                Assert.Equal(cam.m_maxDistanceBoat, ZoomedOut());
                Assert.Equal(cam.m_maxDistanceBoat, GameCamera_UpdateCamera_PassengerZoom.LastLimit);
                // The normal maximum is unchanged; only the limit used while riding as a passenger
                // differs.
                Assert.Equal(6f, cam.m_maxDistance);
                Features.PassengerZoom.Value = false;
                Assert.Equal(cam.m_maxDistance, ZoomedOut());
                Features.PassengerZoom.Value = true;
                // Once the player steers the ship, the patch records -1 as its limit.
                Play.Me.SetControlledShip(ship.GetComponent<Ship>());
                ZoomedOut();
                Assert.Equal(-1f, GameCamera_UpdateCamera_PassengerZoom.LastLimit);
                Play.Me.SetControlledShip(null);
                // Off the seat, the normal limit holds again.
                Play.Me.AttachStop();
                Assert.Equal(cam.m_maxDistance, ZoomedOut());
            }
            finally { Features.PassengerZoom.Value = true; Play.Me.SetControlledShip(null); Play.Me.AttachStop(); Object.Destroy(ship); cam.m_distance = 4f; }
        }
    }
}
