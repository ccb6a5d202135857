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

    // ── Cardinal [facing][frame] meshes ────────────────────────────────────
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

    [HarmonyPostfix]
    public static void Postfix(Pawn pawn, Vector3 drawPos, Rot4 facing)
    {
        ThingWithComps weapon = pawn.equipment?.Primary;
        if (weapon == null || weapon.def.defName != "Murasama") return;

        CompMurasamaAnimator comp = weapon.TryGetComp<CompMurasamaAnimator>();
        if (comp == null) return;
        comp.InitializeCustoms();
        if (!comp.customDrawScabbard) return;

        // Drafted pawns use the second sprite and its own per-facing values.
        bool drafted = pawn.Drafted;
        Texture2D tex = drafted ? comp.ScabbardDraftedTex : comp.ScabbardTex;
        if (tex == null) return;

        int f = facing.AsInt;
        Mesh[][] meshes = drafted ? scabbardDraftedMeshes : scabbardMeshes;
        if (meshes[f] == null)
        {
            // The scabbard sheet holds a single frame.
            meshes[f] = new Mesh[1];
            meshes[f][0] = HarmonyPatch_DrawEquipment.MakeQuadMesh(1f, 1f, 0f, 1f,
                (drafted ? comp.customScabbardDraftedFlips : comp.customScabbardFlips)[f],
                (drafted ? comp.customScabbardDraftedTapers : comp.customScabbardTapers)[f]);
        }

        ref Material mat = ref drafted ? ref scabbardDraftedMat : ref scabbardMat;
        if (mat == null || mat.mainTexture != tex)
            mat = new Material(ShaderDatabase.Cutout) { mainTexture = tex };

        Vector2 off = (drafted ? comp.customScabbardDraftedOffsets : comp.customScabbardOffsets)[f];
        float rot = (drafted ? comp.customScabbardDraftedRots : comp.customScabbardRots)[f];
        bool inFront = (drafted ? comp.customScabbardDraftedFronts : comp.customScabbardFronts)[f];
        Vector3 loc = drawPos;
        loc.x += off.x;
        loc.z += off.y;
        loc.y += inFront ? 0.04f : -0.04f;
        float size = comp.customScabbardSize;

        Graphics.DrawMesh(meshes[f][0],
            Matrix4x4.TRS(loc, Quaternion.AngleAxis(rot, Vector3.up), new Vector3(size, 0f, size)),
            mat, 0);

        // The aura needs the bundle material; without the bundle it is skipped.
        if (MurasamaMod.MatAura != null)
        {
            if (auraMesh == null) auraMesh = MeshMakerPlanes.NewPlaneMesh(2f);
            if (auraProps == null)
            {
                auraProps = new MaterialPropertyBlock();
                auraProps.SetColor("_Color", new Color(1f, 0.2f, 0.2f, 0.5f));
            }
            Vector3 auraLoc = drawPos;
            auraLoc.y -= 0.05f;
            Graphics.DrawMesh(auraMesh, Matrix4x4.TRS(auraLoc, Quaternion.identity, new Vector3(1f, 1f, 1f)),
                MurasamaMod.MatAura, 0, null, 0, auraProps);
        }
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
        int facingIndex = facing.AsInt;

        // Per-facing idle offset
        Vector2 off = animComp.customIdleOffsets[facingIndex];
        drawPos.x += off.x;
        drawPos.z += off.y;

        float idleAngle = animComp.customIdleRots[facingIndex];

        // Set the flags so prefix of DrawEquipmentAiming uses the idle mesh
        HarmonyPatch_DrawEquipment.inIdleDraw = true;
        // These statics tell the aiming prefix to pick idleMeshes and apply idle front/back
        // layering for this facing.
        HarmonyPatch_DrawEquipment.idleFacing = facingIndex;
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
