using HarmonyLib;
using UnityEngine;

namespace LorraRo;

// World UI children are placed by WorldSpaceUIChild.SetPosition from their
// worldPosition plus positionOffset. While the free cam overrides the view,
// they are placed again with the free cam's projection.
[HarmonyPatch(typeof(WorldSpaceUIChild), nameof(WorldSpaceUIChild.SetPosition))]
internal static class FreeCamWorldUiPatch
{
    private static readonly AccessTools.FieldRef<WorldSpaceUIChild, Vector3> _world =
        AccessTools.FieldRefAccess<WorldSpaceUIChild, Vector3>("worldPosition");

    private static readonly AccessTools.FieldRef<WorldSpaceUIChild, Vector3> _offset =
        AccessTools.FieldRefAccess<WorldSpaceUIChild, Vector3>("positionOffset");

    private static readonly AccessTools.FieldRef<WorldSpaceUIChild, RectTransform> _rect =
        AccessTools.FieldRefAccess<WorldSpaceUIChild, RectTransform>("myRect");

    private static void Postfix(WorldSpaceUIChild __instance)
    {
        // Outside the free cam this postfix returns at once, so the game's own placement stays as
        // it is.
        if (!FreeCamModule.Overriding) return;
        try
        {
            RectTransform rect = _rect(__instance);
            if (rect == null) return;
            Vector3 worldFrom = _world(__instance);
            // The offset is added after projecting to the canvas, so it shifts the label in canvas
            // space rather than in the world.
            rect.anchoredPosition = FreeCamModule.WorldToCanvas(worldFrom) + _offset(__instance);
        }
        catch
        {
            // never break the game's UI if a reference is missing this frame
        }
    }
}
