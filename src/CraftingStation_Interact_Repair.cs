/*
 * Runs after CraftingStation.Interact for the local player only. If the interaction is not a
 * repeat and the station is the player's current crafting station, RepairAll walks the inventory.
 * For each damaged item CanRepair accepts, it fills durability and raises Crafting by the fraction
 * that was missing. CanRepair finds the recipe through RecipeFor, whose name-keyed cache belongs
 * to the current ObjectDB instance and is wiped when that instance changes. The count of repaired
 * items ends up in LastRepaired.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Auto repair: using a crafting station repairs every inventory item that
// station could repair, and raises the crafting skill for each repair.
namespace FenbeTec
{
    [HarmonyPatch(typeof(CraftingStation), "Interact")]
    internal static class CraftingStation_Interact_Repair
    {
        /// <summary>
        /// This is -1 until the first pass; afterwards it is the count from the latest pass, which
        /// can be 0.
        /// </summary>
        internal static int LastRepaired = -1;
        private static ObjectDB s_recipesFor;
        private static readonly Dictionary<string, Recipe> s_recipes = new Dictionary<string, Recipe>();

        private static void Postfix(CraftingStation __instance, Humanoid user, bool repeat)
        {
            // A repeated interaction never starts another pass.
            if (repeat || !Features.On(Features.AutoRepair) || !ZalneNexBalance.Balance.Current.AutoRepair)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || user != player || __instance != player.GetCurrentCraftingStation())
            {
                return;
            }

            LastRepaired = RepairAll(player, __instance);
        }

        private static int RepairAll(Player player, CraftingStation station)
        {
            bool noCost = player.NoCostCheat();
            string stationName = station.m_name;
            // Station level is capped at 4 before it is compared with a recipe's minimum level.
            int level = Mathf.Min(station.GetLevel(true), 4);
            int repaired = 0;

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                if (!item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied)
                {
                    continue;
                }

                float max = item.GetMaxDurability(item.m_quality);
                if (item.m_durability >= max)
                {
                    continue;
                }

                // With the no-cost cheat, every damaged repairable item is fixed whatever the
                // station.
                if (noCost || CanRepair(item, stationName, level))
                {
                    // Skill gain is the missing fraction; for example, durability 30 of max 200
                    // gives 1 - 0.15 = 0.85.
                    player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / max);
                    item.m_durability = max;
                    repaired++;
                }
            }

            // The done effect plays once per pass, not once per item, and only when something was
            // repaired.
            if (repaired > 0 && station.m_repairItemDoneEffects != null)
            {
                station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity, null, 1f, -1, default(ZDOID));
            }
            return repaired;
        }

        private static bool CanRepair(ItemDrop.ItemData item, string stationName, int level)
        {
            Recipe recipe = RecipeFor(item);
            if (recipe == null || (recipe.m_craftingStation == null && recipe.m_repairStation == null))
            {
                return false;
            }

            // An item from a lower world level than the current game's passes the station test
            // anywhere, but the station level must still meet the recipe minimum.
            bool rightStation = (recipe.m_repairStation != null && recipe.m_repairStation.m_name == stationName)
                || (recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == stationName)
                || item.m_worldLevel < Game.m_worldLevel;
            return rightStation && level >= recipe.m_minStationLevel;
        }

        // Recipe by item name, cached per ObjectDB instance.
        private static Recipe RecipeFor(ItemDrop.ItemData item)
        {
            if (ObjectDB.instance == null)
            {
                return null;
            }

            // A different ObjectDB instance clears every cached recipe before lookup.
            if (s_recipesFor != ObjectDB.instance)
            {
                s_recipes.Clear();
                s_recipesFor = ObjectDB.instance;
            }

            string name = item.m_shared.m_name;
            Recipe recipe;
            if (s_recipes.TryGetValue(name, out recipe))
            {
                return recipe;
            }

            recipe = null;
            // The first recipe whose produced item has the same shared name wins; misses are not
            // cached, so an item with no recipe repeats this scan on each call.
            foreach (Recipe candidate in ObjectDB.instance.m_recipes)
            {
                if (candidate != null && candidate.m_item != null && candidate.m_item.m_itemData.m_shared.m_name == name)
                {
                    recipe = candidate;
                    break;
                }
            }

            if (recipe != null)
            {
                s_recipes[name] = recipe;
            }
            return recipe;
        }
    }
}
