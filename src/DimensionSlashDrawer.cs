/*
 * Defines a per-map component that draws short-lived effects. Add methods queue instances into four
 * lists of countdowns. MapComponentTick counts these down once per game tick and removes expired
 * ones. MapComponentUpdate runs every frame: it advances the slash sequence with a clamped
 * real-time delta, then draws dash trails, the mirror overlay and the queued instances, but only
 * while its map is on screen. Opacity comes from the fraction of life left, and a shared spawn
 * counter stacks overlapping instances by height until ResetSpawnOrder is called.
 */
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace Murasama;

/// <summary>
/// MapComponent that draws Murasama's dimension slash visuals:
///   AddSlash()       — red energy slashes (SlashMaterial)
///   AddLineSlash()   — colored lines by rotation (MatSlashLine or Effects/Line)
///   AddShard()       — intact or broken shard sprites that fade out
///   AddCrackLine()   — line segments between two points forming a crack pattern
/// </summary>
[StaticConstructorOnStartup]
public class DimensionSlashDrawer : MapComponent
{
    // ─── Shared mesh & material ──────────────────────────────────────────────

    private static Mesh quadMesh;
    /// <summary>
    /// The line mesh and line material serve the fallback path used when MurasamaMod.MatSlashLine
    /// is null. They are static and built lazily, so every map's drawer shares them.
    /// </summary>
    private static Mesh lineMesh;
    private static Material lineMat;
    private static Texture2D lineTex;

    // ─── Y-order counter ─────────────────────────────────────────────────
    // Each instance gets a unique Y within its layer so overlaps don't z-fight.

    private int spawnOrder = 0;
    /// <summary>
    /// The layer bases 0.52, 0.55, 0.58 and 0.65 sit 0.03 apart, so after 30 spawns without a reset
    /// an instance reaches the next layer's base height.
    /// </summary>
    private const float Y_INCREMENT = 0.001f;

    /// <summary>
    /// Returns baseY plus the counter times 0.001, then advances the counter. All four Add methods
    /// share the counter, so with five earlier spawns AddSlash gets Y 0.655.
    /// </summary>
    private float NextY(float baseY)
    {
        var y = baseY + spawnOrder * Y_INCREMENT;
        spawnOrder++;
        return y;
    }

    /// <summary>Reset per-frame sorting counter at the start of each animation step.</summary>
    public void ResetSpawnOrder() => spawnOrder = 0;

    // ─── Active visual instances ─────────────────────────────────────────────

    private readonly List<SlashInstance> activeSlashes = new();
    private readonly List<LineSlashInstance> activeLineSlashes = new();
    private readonly List<ShardInstance> activeShards = new();
    private readonly List<CrackLineInstance> activeCracks = new();

    /// <summary>
    /// propBlock is reused by every draw in a frame, and each draw sets the properties it uses
    /// right before DrawMesh.
    /// </summary>
    private static MaterialPropertyBlock propBlock = new();
    private static MaterialPropertyBlock mirrorPropBlock = new();

    // ─── Tick timing ─────────────────────────────────────────────────────────

    private float lastRealTime = -1f;

    /// <summary>
    /// Read at draw time rather than stored per instance, so changing it dims or restores every
    /// live isPhase1 line slash, shard and crack at once.
    /// </summary>
    public float Phase1GlobalAlpha = 1f;

    public DimensionSlashDrawer(Map map) : base(map)
    {
    }

    // ─── Public API ──────────────────────────────────────────────────────────

    public void AddSlash(Vector3 pos, float rot, float size, int durationTicks = 180)
    {
        // Energy slashes take the highest base height, 0.65; ticksLeft and totalTicks both start
        // at the duration because the fade uses their ratio.
        activeSlashes.Add(new SlashInstance
        {
            position = pos + new Vector3(0f, NextY(0.65f), 0f),
            rotation = rot,
            scale = size,
            ticksLeft = durationTicks,
            totalTicks = durationTicks
        });
    }

    public void AddLineSlash(Vector3 pos, float rotDeg, float length, float width,
        Color color, int holdTicks = 8, int fadeTicks = 12, bool isPhase1 = false)
    {
        // Only the sum of hold and fade is kept, and the fade starts at a fixed 40% of life left.
        // With the defaults 8 and 12 the line is opaque for 12 ticks and fades over the last 8.
        var total = holdTicks + fadeTicks;
        activeLineSlashes.Add(new LineSlashInstance
        {
            position = pos + new Vector3(0f, NextY(0.55f), 0f),
            rotation = rotDeg,
            length = length,
            width = width,
            color = color,
            ticksLeft = total,
            totalTicks = total,
            isPhase1 = isPhase1
        });
    }

    public void AddShard(Vector3 pos, float rotDeg, float scaleX, float scaleZ,
        float alpha, bool broken, int holdTicks = 10, int fadeTicks = 15, bool isPhase1 = false)
    {
        // As with line slashes, only the total survives: the defaults 10 and 15 give 25 ticks,
        // with the fade starting at ticksLeft 10.
        var total = holdTicks + fadeTicks;
        activeShards.Add(new ShardInstance
        {
            position = pos + new Vector3(0f, NextY(0.52f), 0f),
            rotation = rotDeg,
            scaleX = scaleX,
            scaleZ = scaleZ,
            alpha = alpha,
            broken = broken,
            ticksLeft = total,
            totalTicks = total,
            isPhase1 = isPhase1
        });
    }

    public void AddCrackLine(Vector3 start, Vector3 end, float width,
        Color color, int holdTicks = 20, int fadeTicks = 30, bool isPhase1 = false)
    {
        // Each endpoint calls NextY, so a crack uses two counter steps and its end sits 0.001
        // above its start.
        var total = holdTicks + fadeTicks;
        activeCracks.Add(new CrackLineInstance
        {
            start = start + new Vector3(0f, NextY(0.58f), 0f),
            end = end + new Vector3(0f, NextY(0.58f), 0f),
            width = width,
            color = color,
            ticksLeft = total,
            totalTicks = total,
            isPhase1 = isPhase1
        });
    }

    /// <summary>Clears all active fade-out particles immediately (useful for resetting or cinematic states).</summary>
    public void ClearAllVisuals()
    {
        // Empties the four lists only; the spawn counter and Phase1GlobalAlpha keep their values.
        activeSlashes.Clear();
        activeLineSlashes.Clear();
        activeShards.Clear();
        activeCracks.Clear();
    }

    // ─── Ticking ─────────────────────────────────────────────────────────────

    public override void MapComponentTick()
    {
        // This runs once per game tick, so lifetimes count game ticks and freeze while the game is
        // paused.
        base.MapComponentTick();

        // Iterating from the end lets RemoveAt drop an item without skipping the next one. The
        // instance types are classes, so decrementing through s changes the stored instance.
        for (var i = activeSlashes.Count - 1; i >= 0; i--)
        {
            var s = activeSlashes[i];
            if (--s.ticksLeft <= 0) activeSlashes.RemoveAt(i);
        }

        for (var i = activeLineSlashes.Count - 1; i >= 0; i--)
        {
            var s = activeLineSlashes[i];
            if (--s.ticksLeft <= 0) activeLineSlashes.RemoveAt(i);
        }

        for (var i = activeShards.Count - 1; i >= 0; i--)
        {
            var s = activeShards[i];
            if (--s.ticksLeft <= 0) activeShards.RemoveAt(i);
        }

        for (var i = activeCracks.Count - 1; i >= 0; i--)
        {
            var s = activeCracks[i];
            if (--s.ticksLeft <= 0) activeCracks.RemoveAt(i);
        }
    }

    public override void MapComponentUpdate()
    {
        base.MapComponentUpdate();

        var realTime = Time.realtimeSinceStartup;
        // Real time is used because this runs every frame. The first frame gives 0, and a longer
        // gap such as a 0.5 s hitch is clamped to 0.1.
        var deltaTime = lastRealTime < 0f ? 0f : Mathf.Clamp(realTime - lastRealTime, 0f, 0.1f);
        lastRealTime = realTime;

        // The sequence advances only in the drawer of its own map, and before the on-screen check
        // below, so it keeps running while another map or the world view is shown.
        if (MurasamaDimensionSlashUtility.IsSequenceActive &&
            MurasamaDimensionSlashUtility.SequenceMap == map)
            MurasamaDimensionSlashUtility.TickSequence(deltaTime);

        // Draw range ring if enabled
        if (MurasamaDimensionSlashUtility.ShowRangeCircle &&
            Find.World.renderer.wantedMode == WorldRenderMode.None &&
            Find.Selector.SingleSelectedThing is Pawn p &&
            p.Spawned &&
            p.Map == map)
        {
            // Drawn around the single selected spawned pawn of this map while the world view is
            // closed.
            GenDraw.DrawRadiusRing(p.Position, MurasamaDimensionSlashUtility.AbilityRadius);
        }

        // Everything after this only runs for the map on screen with the world view closed.
        if (Find.CurrentMap != map || Find.World.renderer.wantedMode != WorldRenderMode.None)
            return;

        // Dashes are advanced here, per frame, right before their trails are drawn. The draw order
        // is trails, mirror, energy slashes, lines, shards, then cracks.
        EnsureQuadMesh();
        MurasamaDashUtility.TickDashes();
        DrawDashTrails();
        DrawBrokenMirror();
        DrawShaderSlashes();
        DrawLineSlashes();
        DrawShards();
        DrawCrackLines();
    }

    // ─── Drawing ─────────────────────────────────────────────────────────────

    private static void EnsureQuadMesh()
    {
        quadMesh ??= MeshMakerPlanes.NewPlaneMesh(1f);
    }

    private void DrawDashTrails()
    {
        if (MurasamaMod.MatDash == null) return;

        foreach (var dash in MurasamaDashUtility.activeDashes)
        {
            // The dash list is shared across maps, so each drawer picks out the dashes whose pawn
            // is on its own map.
            if (dash.pawn == null || dash.pawn.Map != map) continue;

            var current = dash.pawn.DrawPos;
            var dir = current - dash.startPos;
            var mag = dir.MagnitudeHorizontal();
            // Below 0.05 cells of travel the trail is skipped, which avoids a near-zero-length
            // quad at the start of the dash.
            if (mag <= 0.05f) continue;

            var midpoint = dash.startPos + dir * 0.5f;
            midpoint.y = AltitudeLayer.MetaOverlays.AltitudeFor() - 0.03f;

            // Unity's Y rotation turns clockwise seen from above, so z is negated to point the
            // quad's X axis along the travel. Moving east gives 0°, and moving north (+z) gives
            // -90°, which maps +X onto +Z.
            var rot = Mathf.Atan2(-dir.z, dir.x) * Mathf.Rad2Deg;

            // The fraction of the dash elapsed in game ticks, clamped to 0..1. With 15 ticks and 6
            // elapsed, age is 0.4 and the trail alpha is 0.6.
            var age = Mathf.Clamp01((float)(Find.TickManager.TicksGame - dash.startTick) /
                                    dash.durationTicks);
            var alpha = 1f - age;

            propBlock.SetColor("_Color", new Color(1f, 1f, 1f, alpha));

            // The quad spans from the dash start to the pawn: its length mag runs along X, its
            // width is a fixed 2.5 along Z, and it is centred on the midpoint.
            var matrix = Matrix4x4.TRS(midpoint, Quaternion.Euler(0f, rot, 0f),
                new Vector3(mag, 1f, 2.5f));

            // After the trail is drawn, one particle is thrown at the pawn's current position per
            // frame while alpha stays above 0.1.
            Graphics.DrawMesh(quadMesh, matrix, MurasamaMod.MatDash, 0, null, 0, propBlock);

            // Spawn particles at the dashing pawn
            if (alpha > 0.1f)
                ThrowDashParticle(current, map);
        }
    }

    private void ThrowDashParticle(Vector3 loc, Map map)
    {
        // Nothing spawns outside the map or once the map's mote counter is saturated, which bounds
        // particle numbers during dashes.
        if (!loc.ShouldSpawnMotesAt(map) || map.moteCounter.Saturated) return;

        var data = FleckMaker.GetDataStatic(loc, map, FleckDefOf.DustPuff, 1.0f);
        // The dust puff is recoloured to a translucent red-orange and given a slow drift speed.
        data.instanceColor = new Color(1f, 0.12f, 0f, 0.6f);
        data.velocitySpeed = 0.5f;

        map.flecks.CreateFleck(data);
    }

    private void DrawBrokenMirror()
    {
        if (!MurasamaDimensionSlashUtility.IsSequenceActive) return;
        if (MurasamaMod.MatBrokenMirror == null) return;

        // The overlay appears only while the sequence time is at least 0.3 and below 2.3.
        var t = MurasamaDimensionSlashUtility.CurrentSequenceTime;

        if (t < 0.3f) return;

        var hidingTime = 2.3f;
        if (t >= hidingTime)
            return;

        mirrorPropBlock.SetFloat("_Alpha", 1f);

        // Distortion logic
        var distortion = 0.050f;
        // Distortion falls back to 0.05 unless the sequence weapon carries CompMurasamaAnimator;
        // in that case the comp's customMirrorDistortion is used.
        if (MurasamaDimensionSlashUtility.SequenceWeapon is ThingWithComps tw)
        {
            var comp = tw.TryGetComp<CompMurasamaAnimator>();
            if (comp != null) distortion = comp.customMirrorDistortion;
        }

        mirrorPropBlock.SetFloat("_Distortion", distortion);

        var pos = MurasamaDimensionSlashUtility.SequenceCenter;
        // A fixed height of 0.64 keeps the overlay just under the energy-slash layer base of 0.65.
        pos.y = 0.64f;

        // The overlay is sized a little beyond the ability's diameter: a radius of 5 gives an
        // 11-cell square.
        var size = MurasamaDimensionSlashUtility.AbilityRadius * 2.2f;

        var matrix = Matrix4x4.TRS(pos, Quaternion.identity, new Vector3(size, 1f, size));
        Graphics.DrawMesh(quadMesh, matrix, MurasamaMod.MatBrokenMirror, 0, null, 0, mirrorPropBlock);
    }

    private void DrawShaderSlashes()
    {
        if (activeSlashes.Count == 0 || MurasamaMod.SlashMaterial == null) return;

        quadMesh ??= MeshMakerPlanes.NewPlaneMesh(1f);

        foreach (var s in activeSlashes)
        {
            // Alpha ramps down linearly only in the last 30% of life. With 180 ticks, ticksLeft 27
            // gives t 0.15 and alpha 0.5.
            var t = s.ticksLeft / (float)s.totalTicks;
            // Red energy slash (_Color) fades out over the last 30% of its life
            var alpha = t < 0.3f ? t / 0.3f : 1f;
            propBlock.SetColor("_Color", new Color(1f, 0f, 0f, alpha));

            // Slash shader properties
            propBlock.SetFloat("_AnimatedSpeed", 5f);
            // These shader values are constants, identical for every slash.
            propBlock.SetFloat("_CoreSize", 0.18f);
            propBlock.SetFloat("_TaperPow", 1.2f);
            propBlock.SetFloat("_BodyWidth", 0.25f);
            propBlock.SetFloat("_GlowStr", 3f);
            propBlock.SetFloat("_Glow", 10f);

            // Steeper slash: widen by 4x
            var widthMult = MurasamaDimensionSlashUtility.SlashThickness * SLASH_QUAD_WIDTH_MULT;
            var matrix = Matrix4x4.TRS(s.position, Quaternion.Euler(0f, s.rotation, 0f),
                new Vector3(s.scale, 1f, s.scale * widthMult));
            Graphics.DrawMesh(quadMesh, matrix, MurasamaMod.SlashMaterial, 0, null, 0, propBlock);
        }
    }

    private const float SLASH_QUAD_WIDTH_MULT = 4f;

    private void DrawLineSlashes()
    {
        if (activeLineSlashes.Count == 0) return;

        // Use MatSlashLine if defined, otherwise fall back to MoteGlow + runtime texture
        if (MurasamaMod.MatSlashLine != null)
        {
            quadMesh ??= MeshMakerPlanes.NewPlaneMesh(1f);
            foreach (var s in activeLineSlashes)
            {
                // With 20 total ticks the line stays opaque until ticksLeft 8; ticksLeft 4 gives t
                // 0.2 and alpha 0.5. Anything at or below 0.01 is skipped.
                var t = s.ticksLeft / (float)s.totalTicks;
                // Full opacity until the last 40% of life, then fade out
                var alpha = t > 0.4f ? 1f : t / 0.4f;
                alpha = Mathf.Clamp01(alpha);
                if (s.isPhase1) alpha *= Phase1GlobalAlpha;
                if (alpha <= 0.01f) continue;

                // Use _Alpha AND _Color to control opacity and color respectively
                propBlock.SetColor("_Color", new Color(s.color.r, s.color.g, s.color.b, 1f));
                // The colour is sent fully opaque, and opacity travels separately in _Alpha as the
                // instance alpha times the fade.
                propBlock.SetFloat("_Alpha", s.color.a * alpha);

                // Width runs along X and length along Z, so rotation 0 lays the line along world
                // +Z.
                var matrix = Matrix4x4.TRS(s.position, Quaternion.Euler(0f, s.rotation, 0f),
                    new Vector3(s.width, 1f, s.length));
                Graphics.DrawMesh(quadMesh, matrix, MurasamaMod.MatSlashLine, 0, null, 0, propBlock);
            }
        }
        else
        {
            // The fallback material is built on first need; if it cannot be built, no line slash
            // is drawn this frame.
            EnsureLineMaterial();
            if (lineMat == null) return;

            lineMesh ??= MeshMakerPlanes.NewPlaneMesh(1f);

            foreach (var s in activeLineSlashes)
            {
                var t = s.ticksLeft / (float)s.totalTicks;
                // Full opacity until the last 40% of life, then fade out
                var alpha = t > 0.4f ? 1f : t / 0.4f;
                alpha = Mathf.Clamp01(alpha);
                if (s.isPhase1) alpha *= Phase1GlobalAlpha;
                if (alpha <= 0.01f) continue;

                // On this path the fade is folded into the alpha of the colour given to each draw.
                propBlock.SetColor("_Color", new Color(s.color.r, s.color.g, s.color.b, s.color.a * alpha));

                var matrix = Matrix4x4.TRS(s.position, Quaternion.Euler(0f, s.rotation, 0f),
                    new Vector3(s.width, 1f, s.length));
                Graphics.DrawMesh(lineMesh, matrix, lineMat, 0, null, 0, propBlock);
            }
        }
    }

    private static void EnsureLineMaterial()
    {
        // Returns early once both fields are set. While the texture is missing, each call retries
        // the lookup and logs the warning again.
        if (lineMat != null && lineTex != null) return;

        lineTex = ContentFinder<Texture2D>.Get("Effects/Line", false);
        if (lineTex == null)
        {
            Log.Warning("[Murasama] DimensionSlashDrawer: Could not find Effects/Line texture.");
            return;
        }

        lineMat = new Material(ShaderDatabase.MoteGlow)
        {
            mainTexture = lineTex
        };
    }

    private void DrawShards()
    {
        if (activeShards.Count == 0) return;
        // Returns only when neither shard material is loaded; otherwise the material choice below
        // falls back to whichever one exists.
        if (MurasamaMod.MatShardIntact == null && MurasamaMod.MatShardBroken == null) return;

        foreach (var s in activeShards)
        {
            // Pick material based on whether the shard has broken
            var mat = s.broken
                ? MurasamaMod.MatShardBroken ?? MurasamaMod.MatShardIntact
                : MurasamaMod.MatShardIntact ?? MurasamaMod.MatShardBroken;
            // Broken shards prefer MatShardBroken and intact ones prefer MatShardIntact, each
            // falling back to the other.
            if (mat == null) continue;

            var t = s.ticksLeft / (float)s.totalTicks;
            // Full opacity until the last 40% of life, then fade out
            var alpha = t > 0.4f ? 1f : t / 0.4f;
            // The per-shard alpha given to AddShard scales the fade: a shard alpha of 0.5 at a
            // fade of 0.5 draws at 0.25.
            alpha = Mathf.Clamp01(alpha) * s.alpha;
            if (s.isPhase1) alpha *= Phase1GlobalAlpha;
            if (alpha <= 0.01f) continue;

            propBlock.SetFloat("_Alpha", alpha);

            var matrix = Matrix4x4.TRS(s.position, Quaternion.Euler(0f, s.rotation, 0f),
                new Vector3(s.scaleX, 1f, s.scaleZ));
            Graphics.DrawMesh(quadMesh, matrix, mat, 0, null, 0, propBlock);
        }
    }

    private void DrawCrackLines()
    {
        if (activeCracks.Count == 0) return;

        // Crack lines also use MatSlashLine if available; fall back to lineMat
        EnsureLineMaterial();
        // Drawing goes ahead if either line material exists, and MatSlashLine wins when both do.
        if (lineMat == null && MurasamaMod.MatSlashLine == null) return;

        foreach (var s in activeCracks)
        {
            var dir = s.end - s.start;
            var midpoint = (s.start + s.end) * 0.5f;
            var length = dir.magnitude;
            // Atan2(dx, dz) turns the quad's Z axis, which carries the length, onto the segment. A
            // crack from (0,0,0) to (2,0,0) gets rotation 90°, length 2 and midpoint (1,0,0).
            var rot = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg; // rotate to match direction

            var t = s.ticksLeft / (float)s.totalTicks;
            // Full opacity until the last 40% of life, then fade out
            var alpha = t > 0.4f ? 1f : t / 0.4f;
            alpha = Mathf.Clamp01(alpha);
            if (s.isPhase1) alpha *= Phase1GlobalAlpha;
            if (alpha <= 0.01f) continue;

            // The colour keeps the crack's own alpha multiplied by the fade.
            var c = new Color(s.color.r, s.color.g, s.color.b, s.color.a * alpha);

            var matrix = Matrix4x4.TRS(midpoint, Quaternion.Euler(0f, rot, 0f),
                new Vector3(s.width, 1f, length));

            if (MurasamaMod.MatSlashLine != null)
            {
                // For cracks the faded alpha goes into both _Color and _Alpha.
                propBlock.SetColor("_Color", c);
                propBlock.SetFloat("_Alpha", alpha);
                Graphics.DrawMesh(quadMesh, matrix, MurasamaMod.MatSlashLine, 0, null, 0, propBlock);
            }
            else if (lineMat != null)
            {
                propBlock.SetColor("_Color", c);
                // lineMesh is only created by the line-slash fallback, so the quad mesh stands in
                // until a line slash has used that path.
                Graphics.DrawMesh(lineMesh ?? quadMesh, matrix, lineMat, 0, null, 0, propBlock);
            }
        }
    }

    // ─── Internal classes ────────────────────────────────────────────────────

    private class SlashInstance
    {
        public Vector3 position;
        public float rotation, scale;
        public int ticksLeft, totalTicks;
    }

    private class LineSlashInstance
    {
        public Vector3 position;
        public float rotation, length, width;
        public Color color;
        public int ticksLeft, totalTicks;
        public bool isPhase1;
    }

    private class ShardInstance
    {
        public Vector3 position;
        /// <summary>
        /// alpha is the caller's opacity multiplier, applied on top of the time-based fade.
        /// </summary>
        public float rotation, scaleX, scaleZ, alpha;
        public bool broken;
        public int ticksLeft, totalTicks;
        public bool isPhase1;
    }

    private class CrackLineInstance
    {
        /// <summary>
        /// Both points already include their NextY heights from AddCrackLine.
        /// </summary>
        public Vector3 start, end;
        public float width;
        public Color color;
        public int ticksLeft, totalTicks;
        public bool isPhase1;
    }
}
