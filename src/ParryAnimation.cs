/*
 * HarmonyPatch_DrawScabbard holds static scabbard meshes, per facing and per frame, and materials
 * that ClearMeshes resets. The carried-weapon prefix sends Murasama's idle draw through
 * DrawEquipmentAiming with idle flags set, so that prefix uses the per-facing idle meshes.
 */
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;
using HarmonyLib;
using UnityEngine.Rendering;
using Murasama;

namespace Murasama
{
    // ─────────────────────────────────────────────────────────────────────────
    // THE SHEATHED SPRITE RENDERER
    // ─────────────────────────────────────────────────────────────────────────
[HarmonyPatch(typeof(PawnRenderUtility), "DrawEquipmentAndApparelExtras")]
[StaticConstructorOnStartup]
public static class HarmonyPatch_DrawScabbard
{
    /// <summary>
    /// Separate material and mesh caches exist for normal and drafted sprites.
    /// </summary>
    static Material scabbardMat;
    static Material scabbardDraftedMat;
    static Mesh auraMesh;
    static MaterialPropertyBlock auraProps;

    // ── Cardinal [idle][frame] meshes ────────────────────────────────────
    static Mesh[][] scabbardMeshes = new Mesh[4][];
    static Mesh[][] scabbardDraftedMeshes = new Mesh[4][];

    /// <summary>
    /// Also nulls both materials, so they are rebuilt on the next use.
    /// </summary>
    public static void ClearMeshes()
    {
        for (int i = 0; i < 4; i++)
        {
            scabbardMeshes[i] = null;
            scabbardDraftedMeshes[i] = null;
        }
        scabbardMat = null;
        scabbardDraftedMat = null;
    }
}

[HarmonyPatch(typeof(PawnRenderUtility), "DrawCarriedWeapon")]
public static class HarmonyPatch_DrawCarriedWeapon
{
    [HarmonyPrefix]
    public static bool Prefix(ThingWithComps weapon, Vector3 drawPos, Rot4 facing, float equipmentDrawDistanceFactor)
    {
        // Other weapons keep vanilla carried drawing.
        if (weapon.def.defName != "Murasama") return true;

        CompMurasamaAnimator animComp = weapon.TryGetComp<CompMurasamaAnimator>();
        if (animComp == null) return true;

        // Fills the per-facing offset, rotation, flip, taper and front arrays read below and by
        // the aiming prefix.
        animComp.InitializeCustoms(); // ensure custom arrays are populated

        // Rot4.AsInt yields 0..3, indexing the per-facing arrays.
        int fIdx = facing.AsInt;

        // Per-facing idle offset
        Vector2 off = animComp.customIdleOffsets[fIdx];
        drawPos.x += off.x;
        drawPos.z += off.y;

        float idleAngle = animComp.customIdleRots[fIdx];

        // Set the flags so prefix of DrawEquipmentAiming uses the idle mesh
        HarmonyPatch_DrawEquipment.inIdleDraw = true;
        // These statics tell the aiming prefix to pick idleMeshes and apply idle front/back
        // layering for this facing.
        HarmonyPatch_DrawEquipment.idleFacing = fIdx;
        // The finally block clears the flag even if drawing throws, so later aiming draws use
        // normal meshes.
        try
        {
            PawnRenderUtility.DrawEquipmentAiming(weapon, drawPos, idleAngle);
        }
        finally
        {
            HarmonyPatch_DrawEquipment.inIdleDraw = false;
        }

        // Returning false stops vanilla from drawing the weapon a second time.
        return false; // skip original draw
    }
}
}
