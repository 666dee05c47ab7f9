/*
 * Copies each PlayerGuiLayer.SetVisible flag into HoloAmmoBehaviour.HudVisible after the game's
 * own method runs.
 */
using HarmonyLib;

namespace HoloAmmo;

[HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.SetVisible))]
internal static class HudVisibilityPatch
{
    // Postfix keeps game visibility logic unchanged.
    [HarmonyPostfix]
    private static void Postfix(bool visible)
    {
        HoloAmmoBehaviour.HudVisible = visible;
        // Any logging exception is swallowed so it cannot escape the patched game call.
        try { Plugin.L.LogDebug($"[BIOCOM] PlayerGuiLayer.SetVisible({visible})"); } catch { }
    }
}
