using HarmonyLib;
using UnityEngine;

// Build menu search by mod name: each BuildUiPieceButton's search terms get the
// owning mod's name appended, so searching for a mod name (or "valheim") filters
// the menu to that mod's pieces.
namespace FenbeTec
{
    [HarmonyPatch(typeof(BuildUiPieceButton), "Setup")]
    internal static class BuildUiPieceButton_Setup_ModTerm
    {
        internal static void Postfix(BuildUiPieceButton __instance, Piece pieceInfo)
        {
            // Both the feature switch and the balance setting must be on.
            if (pieceInfo == null || !Features.On(Features.BuildSearchByMod) || !ZalneNexBalance.Balance.Current.BuildSearchByMod)
            {
                return;
            }

            foreach (string term in ModSource.Terms(Utils.GetPrefabName(pieceInfo.gameObject)))
            {
                // Skipping terms already present keeps the list from growing if Setup runs again
                // on the same button.
                if (!__instance.LocalizedSearchTerms.Contains(term))
                {
                    __instance.LocalizedSearchTerms.Add(term);
                }
            }
        }
    }
}
