using System;
using HarmonyLib;

namespace FenbeTec
{
    // RememberBrush's tracking: once per frame, after the vanilla Player.Update. BrushMemory decides
    // everything.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class Player_Update_BrushMemory
    {
        private static void Postfix(Player __instance)
        {
            // Caught here so that a BrushMemory failure does not escape from the game's
            // Player.Update.
            try
            {
                BrushMemory.Tick(__instance);
            }
            catch (Exception e)
            {
                Quiet.Once("BrushMemory: Player.Update", e);
            }
        }
    }
}
