/*
 * Replaces vanilla aiming-weapon drawing for things with the "Murasama" def and a
 * CompMurasamaAnimator. Each frame of a vertical sprite sheet becomes one quad mesh, with a
 * mirrored copy for west-facing aim. The prefix turns the aim angle into a rotation, flips
 * west-facing aims, and adds recoil, parry flinch and idle depth layering. It then draws the
 * weapon, a glow copy and, while slashing, an offset slash sprite. During a counter or a power
 * throw it draws one finish-sheet frame and hides the weapon. Meshes and materials are static
 * caches shared by every instance. Materials are rebuilt when the comp's texture changes, and the
 * carried-weapon patch sets inIdleDraw and idleFacing around its call.
 */
using System.Linq;
using RimWorld;
using Verse;
using HarmonyLib;
using UnityEngine;

namespace Murasama
{
    // ─────────────────────────────────────────────────────────────────────────
    // THE EQUIPMENT VISUAL PATCH
    // ─────────────────────────────────────────────────────────────────────────
[HarmonyPatch(typeof(PawnRenderUtility), "DrawEquipmentAiming")]
[StaticConstructorOnStartup]
public static class HarmonyPatch_DrawEquipment
{
    /// <summary>
    /// Each material is created lazily and replaced whenever the comp supplies a different texture.
    /// </summary>
    static Material weaponMat;
    static Material glowMat;
    static Material slashMat;
    /// <summary>
    /// Indexed by sprite frame; the Flip arrays mirror the texture horizontally for west-facing
    /// aims.
    /// </summary>
    static Mesh[] weaponMeshes;
    static Mesh[] weaponMeshesFlip;
    static Mesh[] slashMeshes;
    static Mesh[] slashMeshesFlip;
    static Material finishMat;
    static Mesh[] finishMeshes;
    static Mesh[] finishMeshesFlip;

    // ── Idle draw state shared with the carried-weapon patch ─────────────────
    public static bool inIdleDraw = false;
    /// <summary>
    /// A Rot4.AsInt value 0..3, used to index idleMeshes and the comp's per-facing idle arrays.
    /// </summary>
    public static int idleFacing = 0;
    static Mesh[][] idleMeshes = new Mesh[4][]; // 4 cardinal facings

    /// <summary>
    /// Nulling weaponMeshes is enough for InitializeMeshes to rebuild every set, finish meshes
    /// included, from the current comp settings on the next draw.
    /// </summary>
    public static void ClearMeshes()
    {
        weaponMeshes      = null;
        weaponMeshesFlip  = null;
        slashMeshes       = null;
        slashMeshesFlip   = null;
        for (int i = 0; i < 4; i++) idleMeshes[i] = null;
    }

    /// <summary>
    /// Nulled materials are recreated on the next draw from whatever textures the comp then
    /// returns.
    /// </summary>
    public static void ClearMaterials()
    {
        weaponMat  = null;
        glowMat    = null;
        slashMat   = null;
        finishMat  = null;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Build weapon + slash meshes from sprite sheet data.
    // ─────────────────────────────────────────────────────────────────────
    static void InitializeMeshes(CompMurasamaAnimator comp)
    {
        // Only weaponMeshes is checked, so all mesh sets are built together once and shared by
        // every Murasama afterwards.
        if (weaponMeshes != null) return;

        // ── Weapon sheet ─────────────────────────────────────────────────
        int frames = comp.Props.weaponFrameCount;
        // Frames are rows of equal height; frame 0 uses the top row, e.g. with 8 frames frame 0
        // covers UV 0.875..1.
        float frameH = 1f / frames;

        weaponMeshes     = new Mesh[frames];
        weaponMeshesFlip = new Mesh[frames];

        for (int i = 0; i < frames; i++)
        {
            float uvYMax = 1f - (i * frameH);
            float uvYMin = 1f - ((i + 1) * frameH);
            weaponMeshes[i]     = MakeQuadMesh(1f, 1f, uvYMin, uvYMax, false);
            weaponMeshesFlip[i] = MakeQuadMesh(1f, 1f, uvYMin, uvYMax, true);
        }

        // ── Idle meshes (per-facing, weapon sheet) ───────────────────────
        for (int f = 0; f < 4; f++)
        {
            idleMeshes[f] = new Mesh[frames];
            for (int i = 0; i < frames; i++)
            {
                float uvYMax = 1f - (i * frameH);
                float uvYMin = 1f - ((i + 1) * frameH);
                // Each facing takes its own flip and taper from the comp, so the idle arrays must
                // hold at least 4 entries.
                idleMeshes[f][i] = MakeQuadMesh(1f, 1f, uvYMin, uvYMax, comp.customIdleFlips[f], comp.customIdleTapers[f]);
            }
        }

        // ── Variable-frame slash meshes ──────────────────────────────────
        int sf  = Mathf.Max(1, comp.customSlashFrameCount);
        float sfH   = 1f / sf;
        float taper = comp.customSlashTaperX;

        slashMeshes     = new Mesh[sf];
        slashMeshesFlip = new Mesh[sf];
        for (int i = 0; i < sf; i++)
        {
            float uvYMax = 1f - (i * sfH);
            float uvYMin = 1f - ((i + 1) * sfH);
            slashMeshes[i]     = MakeQuadMesh(1f, 1f, uvYMin, uvYMax, false, taper);
            slashMeshesFlip[i] = MakeQuadMesh(1f, 1f, uvYMin, uvYMax, true,  taper);
        }

        // ── 4-frame counter finish/power-throw mesh ──────────────────────
        finishMeshes     = new Mesh[4];
        finishMeshesFlip = new Mesh[4];
        float fH = 1f / 4f;
        for (int i = 0; i < 4; i++)
        {
            float uvYMax = 1f - (i * fH);
            float uvYMin = 1f - ((i + 1) * fH);
            finishMeshes[i]     = MakeQuadMesh(1f, 1f, uvYMin, uvYMax, false);
            finishMeshesFlip[i] = MakeQuadMesh(1f, 1f, uvYMin, uvYMax, true);
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    // Build a flat quad mesh with the given UV region + horizontal flip.
    // ─────────────────────────────────────────────────────────────────────
    public static Mesh MakeQuadMesh(float width, float height,
                                    float uvYMin, float uvYMax,
                                    bool flip, float taperX = 0f)
    {
        float w = width  / 2f;
        float h = height / 2f;
        // Taper shrinks one vertical edge: a negative value narrows the left edge, a positive
        // value the right, e.g. 0.2 makes the right edge span ±0.4 on a unit quad.
        float tL = taperX < 0 ? 1f + taperX : 1f;
        float tR = taperX > 0 ? 1f - taperX : 1f;

        Mesh mesh = new Mesh();
        // The quad lies flat in the XZ plane, matching RimWorld's top-down drawing; vertex order
        // is bottom-left, top-left, top-right, bottom-right.
        mesh.vertices = new Vector3[]
        {
            new Vector3(-w, 0, -h * tL),
            new Vector3(-w, 0,  h * tL),
            new Vector3( w, 0,  h * tR),
            new Vector3( w, 0, -h * tR)
        };

        // Flipping swaps U 0 and 1 per vertex, mirroring the image without changing geometry.
        mesh.uv = flip
            ? new Vector2[] {
                new Vector2(1, uvYMin), new Vector2(1, uvYMax),
                new Vector2(0, uvYMax), new Vector2(0, uvYMin) }
            : new Vector2[] {
                new Vector2(0, uvYMin), new Vector2(0, uvYMax),
                new Vector2(1, uvYMax), new Vector2(1, uvYMin) };

        // Two triangles cover the quad using the vertex order above.
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateNormals();
        return mesh;
    }

    // ─────────────────────────────────────────────────────────────────────
    // PREFIX – intercepts PawnRenderUtility.DrawEquipmentAiming for Murasama.
    // Returns false to skip original draw, true to let vanilla handle it.
    // ─────────────────────────────────────────────────────────────────────
    [HarmonyPrefix]
    public static bool Prefix(Thing eq, Vector3 drawLoc, float aimAngle)
    {
        // Returning true lets vanilla draw every other weapon.
        if (eq == null || eq.def.defName != "Murasama") return true;

        CompMurasamaAnimator animComp = eq.TryGetComp<CompMurasamaAnimator>();

        // No animator comp = plain weapon, let vanilla handle it.
        if (animComp == null) return true;

        // ── Counter finish / power throw ─────────────────────────────────
        var holder = eq.ParentHolder as Pawn_EquipmentTracker;
        // Null when the weapon is not held in a pawn's equipment tracker; the power-throw check is
        // then skipped.
        var pawn = holder?.pawn;
        bool isCountering = animComp.IsCountering;
        bool isPowerThrow = pawn != null && MurasamaDimensionSlashUtility.ShouldHideWeapon(pawn);
        // This branch returns false even when it draws nothing, so the normal weapon stays hidden
        // for the whole counter or throw.
        if (isCountering || isPowerThrow)
        {
            int finishFrame = isCountering ? animComp.CounterFrame : MurasamaDimensionSlashUtility.GetFinishAnimFrame();
            Texture2D finishTex = animComp.FinishTex;
            // A negative frame means no finish frame to show; finishMeshes stays null until a
            // normal draw has run InitializeMeshes.
            if (finishFrame >= 0 && finishTex != null && finishMeshes != null)
            {
                if (finishMat == null || finishMat.mainTexture != finishTex)
                    finishMat = new Material(ShaderDatabase.Cutout) { mainTexture = finishTex };

                // West is 200..340°, the same range the normal aim path flips.
                bool finishFacingWest = aimAngle > 200f && aimAngle < 340f;
                float finishAngle = aimAngle - 90f;
                if (finishFacingWest)
                    finishAngle += -180f - eq.def.equippedAngleOffset;
                else
                    finishAngle += eq.def.equippedAngleOffset;

                // Y scale is 0 because the mesh is flat; drawSize sets width and depth.
                var finishScale = new Vector3(eq.Graphic.drawSize.x, 0f, eq.Graphic.drawSize.y);
                Graphics.DrawMesh(finishFacingWest ? finishMeshesFlip[finishFrame] : finishMeshes[finishFrame],
                    Matrix4x4.TRS(drawLoc, Quaternion.AngleAxis(finishAngle, Vector3.up), finishScale),
                    finishMat, 0);
            }
            return false;
        }

        Texture2D weaponTex = animComp.WeaponTex;
        if (weaponTex == null) return true; // no custom sheet

        animComp.InitializeCustoms();
        InitializeMeshes(animComp);

        // ── Aim angle & facing ────────────────────────────────────────────
        float angle = aimAngle - 90f;
        bool flipH;

        if (aimAngle > 20f && aimAngle < 160f)      // East
        {
            angle += eq.def.equippedAngleOffset;
            flipH = false;
        }
        else if (aimAngle > 200f && aimAngle < 340f) // West
        {
            // West aims rotate a further 180° and use the mirrored mesh, e.g. aimAngle 270 gives 0
            // - offset with flipH set.
            angle -= 180f;
            angle -= eq.def.equippedAngleOffset;
            flipH = true;
        }
        else                                          // North / South
        {
            angle += eq.def.equippedAngleOffset;
            flipH = false;
        }
        // The C# remainder keeps the sign, so the result lies in (-360, 360).
        angle %= 360f;

        // ── Recoil (attack kickback) ──────────────────────────────────────
        CompEquippable eqCmp = eq.TryGetComp<CompEquippable>();
        if (eqCmp != null)
        {
            // Vanilla recoil supplies an offset and extra angle from the current attack verb.
            EquipmentUtility.Recoil(
                eq.def,
                EquipmentUtility.GetRecoilVerb(eqCmp.AllVerbs),
                out Vector3 recoilOffset,
                out float   recoilAngle,
                aimAngle);

            drawLoc += recoilOffset;
            angle   += recoilAngle;
        }

        // ── Parry flinch ─────────────────────────────────────────────────
        if (animComp.IsFlinching)
        {
            // Flinch rotation and a 2D offset are applied on top of recoil; offset y moves along
            // world z.
            angle += animComp.ParryFlinchRotation;
            Vector2 off = animComp.ParryFlinchOffset;
            drawLoc.x += off.x;
            drawLoc.z += off.y;
        }

        // ── Idle front/back layering ──────────────────────────────────────
        if (inIdleDraw)
        {
            bool inFront = animComp.customIdleFronts[idleFacing];
            // Raising or lowering altitude by 0.04 puts the idle weapon in front of or behind the
            // pawn for this facing.
            drawLoc.y += inFront ? 0.04f : -0.04f;
        }

        // ── Build mesh & matrix ───────────────────────────────────────────
        var scale = new Vector3(eq.Graphic.drawSize.x, 0f, eq.Graphic.drawSize.y);
        // Must be below weaponFrameCount, because it indexes the mesh arrays directly.
        int frame = animComp.WeaponFrame;

        Mesh mesh;
        // Idle drawing ignores flipH and uses the per-facing flip baked into idleMeshes.
        if (inIdleDraw)
            mesh = idleMeshes[idleFacing][frame];
        else
            mesh = flipH ? weaponMeshesFlip[frame] : weaponMeshes[frame];

        if (weaponMat == null || weaponMat.mainTexture != weaponTex)
            weaponMat = new Material(ShaderDatabase.Cutout) { mainTexture = weaponTex };

        Graphics.DrawMesh(mesh,
            Matrix4x4.TRS(drawLoc, Quaternion.AngleAxis(angle, Vector3.up), scale),
            weaponMat, 0);

        // ── Glow overlay ──────────────────────────────────────────────────
        Texture2D glowTex = animComp.GlowTex;
        if (glowTex != null)
        {
            if (glowMat == null || glowMat.mainTexture != glowTex)
            {
                // The red-orange tint is set only when the material is created.
                glowMat = new Material(ShaderDatabase.MoteGlow) { mainTexture = glowTex };
                glowMat.color = new Color(1f, 0.3f, 0.2f, 0.75f);
            }

            Vector3 glowLoc = drawLoc;
            // Slightly higher altitude and 5% larger scale make the glow draw over the blade as a
            // halo.
            glowLoc.y += 0.005f;
            Graphics.DrawMesh(mesh,
                Matrix4x4.TRS(glowLoc, Quaternion.AngleAxis(angle, Vector3.up), scale * 1.05f),
                glowMat, 0);
        }

        // ── Slash overlay ─────────────────────────────────────────────────
        if (animComp.IsSlashing)
        {
            Texture2D slashTex = animComp.SlashTex;
            if (slashTex != null && slashMeshes != null)
            {
                // The clamp guards against a frame index outside the built slash meshes.
                int idx  = Mathf.Clamp(animComp.SlashFrame, 0, slashMeshes.Length - 1);
                Mesh sMesh = flipH ? slashMeshesFlip[idx] : slashMeshes[idx];

                if (slashMat == null || slashMat.mainTexture != slashTex)
                    slashMat = new Material(ShaderDatabase.Cutout) { mainTexture = slashTex };

                // Offset in front of pawn by aim angle, shifted to one side
                float rad   = aimAngle * Mathf.Deg2Rad;          // for depth offset
                // rad moves the slash along the aim direction, perp sideways; e.g. aim 90° pushes
                // forward along +x and sideways along +z.
                float perp  = (aimAngle - 90f) * Mathf.Deg2Rad;  // for side offset
                // The side offset is mirrored for west aims so the slash stays on the same side
                // relative to the blade.
                float side  = flipH ? -animComp.customSideOffset : animComp.customSideOffset;
                Vector3 slashLoc = drawLoc;
                slashLoc.x += Mathf.Sin(rad)  * animComp.customForwardOffset;
                slashLoc.z += Mathf.Cos(rad)  * animComp.customForwardOffset;
                slashLoc.x += Mathf.Sin(perp) * side;
                slashLoc.z += Mathf.Cos(perp) * side;
                // Lifted above the weapon so the slash draws on top.
                slashLoc.y += 0.04f;

                float slashRot  = animComp.SlashRotationDeg + animComp.customRotationOffset;
                // Mirrored aims turn the slash a half turn to match the flipped mesh.
                if (flipH) slashRot += 180f;
                // Slash frame 6 alone is drawn 25% larger.
                float extraSize = idx == 6 ? 1.25f : 1f;
                float sz = animComp.customSlashSize * extraSize;
                // Depth is 45/64 of the width, e.g. size 2 gives 2 by 1.40625.
                var  slashScale = new Vector3(sz, 0f, sz * (45f / 64f));
                slashMat.color = Color.white;

                Graphics.DrawMesh(sMesh,
                    Matrix4x4.TRS(slashLoc, Quaternion.AngleAxis(slashRot, Vector3.up), slashScale),
                    slashMat, 0);
            }
        }

        // ── AoE debug wireframe ──────────────────────────────────────────
        if (animComp.customAoeShowDebug && DebugSettings.godMode)
        {
            // Shown only when the comp's debug flag and god mode are both on.
            animComp.DrawAoEDebug(drawLoc, aimAngle);
        }

        // Returning false skips vanilla drawing, so only the meshes above appear.
        return false; // skip original draw
    }
}
}
