/*
 * Draws a bottom-right charge bar and full-screen colour layers for a single selected, drafted
 * pawn whose primary weapon is the "Murasama" def with slash mode active. Other code writes the
 * static charge, flash and tint state through AddCharge, TriggerFlash, SetAmbientTint and
 * ClearAmbientTint. GameComponentOnGUI reads that state on each call. Each call fades the overlay
 * in or out, decays the charge, smooths the displayed value and steps the sprite animation. It
 * then draws either the animated full bar or the bottom bar with a cropped fill, adds the Mura
 * image, and finally draws the screen flash. GameComponentTick only forwards the game tick to the
 * parry drain.
 */
using System;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace Murasama
{
    // ─────────────────────────────────────────────────────────────────────────
    //  GameComponent that draws the sword-stance HUD every frame.
    // ─────────────────────────────────────────────────────────────────────────
[StaticConstructorOnStartup]
public class GameComponent_MurasamaHUD : GameComponent
{
    // Textures are lazy-loaded on first ongui tick,
    //  in case ContentFinder isn't ready during static constructor.
    static bool texturesLoaded = false;

    /// <summary>
    /// Filled once by EnsureTextures; any of these may stay null if the asset is absent, and each
    /// is null-checked before its own draw.
    /// </summary>
    static Texture2D texMura;
    static Texture2D texBarBottom;
    static Texture2D texBarTop;
    static Texture2D texBarFull;
    /// <summary>
    /// Built lazily in DrawScreenFlash as a 1x1 white texture that GUI.color tints to any colour.
    /// </summary>
    static Texture2D flashTex;

    // Shared charge state.
    public static float charge         = 0f;
    /// <summary>
    /// Seconds the bar is held at full before it starts to fall; armed by AddCharge and counted
    /// down in real time in GameComponentOnGUI.
    /// </summary>
    public static float maxChargeTimer = 0f;

    // Flash state (Beam-parry overkill)
    static Color flashColor = Color.clear;
    /// <summary>
    /// Counts down once per DrawScreenFlash call; the flash branch only runs while it is above
    /// zero, so a zero duration draws nothing.
    /// </summary>
    static int   flashTicksLeft = 0;
    /// <summary>
    /// Starts at 1 so it is a usable divisor; TriggerFlash overwrites it with the full duration
    /// used for the fade ratio.
    /// </summary>
    static int   flashTotalTicks = 1;

    // Ambient parry tint (wind-up / release vignette)
    static Color ambientTintColor = Color.clear;
    /// <summary>
    /// Multiplies the tint colour's own alpha; values at or below 0.005 skip the tint draw.
    /// </summary>
    static float ambientTintAlpha = 0f;

    // Per-instance display state
    float displayCharge;
    /// <summary>
    /// Lerp fraction per 60 fps frame; it is scaled by Time.deltaTime * 60 so smoothing speed stays
    /// similar at other frame rates.
    /// </summary>
    const float CHARGE_LERP_SPEED = 0.15f;
    /// <summary>
    /// Steps by 0.05 per GUI call, so a full fade in or out takes 20 calls.
    /// </summary>
    float uiAlpha;
    int   animFrame;
    int   animTickCounter;
    /// <summary>
    /// Animation frame advances every 20 GUI calls and wraps after 9 frames, matching the rows of
    /// the full-bar sheet.
    /// </summary>
    const int ANIM_TICKS_PER_FRAME = 20;
    const int FULL_FRAME_COUNT     = 9;
    float pulseTimer;
    /// <summary>
    /// Kept after the pawn stops qualifying so the bar can keep drawing while uiAlpha fades toward
    /// zero.
    /// </summary>
    CompMurasamaAnimator lastActiveAnimator;

    /// <summary>
    /// Restarts the flash even if one is running; alpha then falls linearly, e.g. duration 10 draws
    /// at 10/10, 9/10 … 1/10 of the colour's alpha.
    /// </summary>
    public static void TriggerFlash(Color color, int durationTicks)
    {
        flashColor = color;
        flashTicksLeft = durationTicks;
        flashTotalTicks = durationTicks;
    }

    /// <summary>
    /// Alpha is clamped to 0..1 and later multiplied with color.a, so a half-transparent colour at
    /// alpha 1 still draws half-transparent.
    /// </summary>
    public static void SetAmbientTint(Color color, float alpha)
    {
        ambientTintColor = color;
        ambientTintAlpha = Mathf.Clamp01(alpha);
    }

    public static void ClearAmbientTint()
    {
        ambientTintColor = Color.clear;
        ambientTintAlpha = 0f;
    }

    /// <summary>
    /// Only applied to the top fill; it turns reddish while the displayed charge trails the real
    /// one.
    /// </summary>
    Color fullBarPulseColor = Color.white;

    // ── Construction ──────────────────────────────────────────────────────
    public GameComponent_MurasamaHUD(Game game) { }

    // ── Public helpers ────────────────────────────────────────────────────
    public static void AddCharge(float amount, float maxDurationSeconds)
    {
        // The clamp keeps charge in 0..1, e.g. 0.9 + 0.3 gives 1.0. Every call that leaves the bar
        // full resets the hold timer to the full duration.
        charge = Mathf.Clamp01(charge + amount);

        // Each time the bar reaches 1.0 (full), arm the hold-timer.
        if (charge >= 1f)
        {
            maxChargeTimer = maxDurationSeconds;
        }
    }

    // ─────────────────────────────────────────────────────────────────────
    static void EnsureTextures()
    {
        // The flag is set before loading, so missing textures are not searched for again on later
        // calls; the false argument suppresses ContentFinder's missing-asset error.
        if (texturesLoaded) return;
        texturesLoaded = true;
        texMura         = ContentFinder<Texture2D>.Get("UI/Mura",               false);
        texBarBottom    = ContentFinder<Texture2D>.Get("UI/SwordStanceBottom",   false);
        texBarTop       = ContentFinder<Texture2D>.Get("UI/SwordStanceTop",      false);
        texBarFull      = ContentFinder<Texture2D>.Get("UI/SwordStanceFull",     false);
    }

    // ─────────────────────────────────────────────────────────────────────
    static Pawn FindActiveMurasamaPawn()
    {
        if (Find.CurrentMap == null) return null;

        // Requires exactly one selected thing that is a drafted pawn; multi-selection or an
        // undrafted pawn hides the bar.
        if (Find.Selector?.SingleSelectedThing is Pawn pawn && pawn.Drafted)
        {
            // Null-conditionals make a pawn with no equipment or no primary fail the check instead
            // of throwing.
            if (pawn.equipment?.Primary?.def?.defName == "Murasama" &&
                CompAbilityEffect_MurasamaSlash.IsSlashModeActive(pawn))
            {
                return pawn;
            }
        }

        return null;
    }

    public override void GameComponentTick()
    {
        base.GameComponentTick();
        // Parry drain runs only on game ticks while playing on a loaded map.
        if (Current.ProgramState != ProgramState.Playing) return;
        if (Find.CurrentMap == null) return;

        // Parry charge drain is a gameplay tick, so run it here instead of draw.
        MurasamaParryUtility.TickParryDrain();
    }

    // ─────────────────────────────────────────────────────────────────────
    public override void GameComponentOnGUI()
    {
        // ── Early-out guards ──────────────────────────────────────────────
        if (Current.ProgramState != ProgramState.Playing)         return;
        if (Find.CurrentMap == null)                              return;
        // Hides the overlay whenever the world map view is requested.
        if (Find.World?.renderer != null && Find.World.renderer.wantedMode != WorldRenderMode.None) return;

        EnsureTextures();
        // Only the bottom texture is mandatory; the top, full and Mura textures are optional.
        if (texBarBottom == null)                                 return; // textures still missing

        // ── Find active combat pawn ──────────────────────────────────────
        Pawn activePawn = FindActiveMurasamaPawn();

        // ── Fade alpha update ─────────────────────────────────────────────
        bool targetVisible = activePawn != null;

        // Fades by a fixed step per call rather than per second.
        if (targetVisible && uiAlpha < 1f)      uiAlpha = Mathf.Min(uiAlpha + 0.05f, 1f);
        else if (!targetVisible && uiAlpha > 0f) uiAlpha = Mathf.Max(uiAlpha - 0.05f, 0f);

        // When fully faded out the bar is skipped, but flashes and tints still draw.
        if (uiAlpha <= 0f) { DrawScreenFlash(); return; }

        // Latch the most recent active animator so the HUD stays alive
        // during equip transitions (e.g. when we just un-equipped to sheath).
        if (activePawn != null)
            lastActiveAnimator = activePawn.equipment?.Primary?.GetComp<CompMurasamaAnimator>();

        // Stays null until a qualifying pawn has been seen at least once, so no bar is drawn
        // before that.
        if (lastActiveAnimator == null) return;

        var animComp = lastActiveAnimator;

        // ── Charge decay ──────────────────────────────────────────────────
        // The hook runs for every GUI event of a frame; deltaTime is spent on the repaint alone.
        bool repaint = Event.current.type == EventType.Repaint;
        if (!Find.TickManager.Paused && repaint)
        {
            // Hold phase: when the timer runs out, subtracting 0.01 pushes charge below 1 so the
            // next frame takes the decay path. For example a 2 s timer at 60 fps lasts about 120
            // frames.
            if (charge >= 1f && maxChargeTimer > 0f)
            {
                maxChargeTimer -= Time.deltaTime;
                if (maxChargeTimer <= 0f) charge -= 0.01f;
            }
            else if (charge > 0)
            {
                // The comp's per-60-fps-frame decay times deltaTime * 60, e.g. 0.002 gives about
                // 0.12 per second.
                float decayThisFrame = animComp.customHudChargeDecay * (Time.deltaTime * 60f);
                charge = Mathf.Max(0f, charge - decayThisFrame);
            }
        }

        // ── Lerp displayed charge toward actual charge ────────────────────
        if (repaint) displayCharge = Mathf.Lerp(displayCharge, charge, CHARGE_LERP_SPEED * (Time.deltaTime * 60f));

        // ── Advance animation timers ──────────────────────────────────────
        animTickCounter++;
        // Counts GUI calls, not game ticks, and runs even while the game is paused.
        if (animTickCounter >= ANIM_TICKS_PER_FRAME)
        {
            animTickCounter = 0;
            // Wraps 8 back to 0.
            animFrame       = (animFrame + 1) % FULL_FRAME_COUNT;
        }

        // Sine pulse: drives red blink when display lags behind actual charge
        if (repaint) pulseTimer += Time.deltaTime * 5f;
        // While the gap exceeds 0.05 the fill blinks; |sin(5t)| repeats about every 0.63 s.
        if (Mathf.Abs(charge - displayCharge) > 0.05f)
        {
            float t = Mathf.Abs(Mathf.Sin(pulseTimer));
            fullBarPulseColor = Color.Lerp(Color.white, new Color(1f, 0.3f, 0.3f, 1f), t);
        }
        else
        {
            fullBarPulseColor = Color.white;
        }

        // Uses the real charge, so the full sheet appears as soon as charge hits 1 even while
        // displayCharge is still rising.
        bool isFull = charge >= 1f;

        // ── Scale & position ──────────────────────────────────────────────
        Color tint = new Color(1f, 1f, 1f, uiAlpha);
        // Per-weapon HUD settings live on the animator comp, so scale and position follow the
        // latched weapon.
        float scale = animComp.customHudScale;

        float barW = texBarBottom.width  * scale;
        float barH = texBarBottom.height * scale;

        // Default places the bar flush with the bottom-right screen corner; the offset moves it
        // from there.
        float posX = Screen.width  - barW + animComp.customHudOffset.x;
        float posY = Screen.height - barH + animComp.customHudOffset.y;

        // Drag handling for HUD offsets
        Rect dragRect = new Rect(posX - 50f * scale, posY - 50f * scale, barW + 100f * scale, barH + 100f * scale);
        // The grab area extends 50 * scale beyond the bar on every side.
        if (dragRect.Contains(Event.current.mousePosition))
        {
            // Consuming the press keeps the click from reaching map selection underneath the bar.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                Event.current.Use();
            }
            else if (Event.current.type == EventType.MouseDrag && Event.current.button == 0)
            {
                // The drag delta is stored on the comp, so the new position persists on that
                // weapon.
                animComp.customHudOffset += Event.current.delta;
                Event.current.Use();
            }
        }

        // The full sheet replaces both the bottom bar and the fill.
        if (isFull && texBarFull != null)
        {
            // ── Full-bar animation (9-frame sprite sheet) ─────────────
            float fullW     = texBarFull.width  * scale;
            // The sheet stacks 9 frames vertically, so one frame is a ninth of the texture height.
            float fullH     = (texBarFull.height / (float)FULL_FRAME_COUNT) * scale;

            float frameHeight = 1f / FULL_FRAME_COUNT;
            // GUI texture coordinates start at the bottom, so frame 0 samples the lowest ninth,
            // e.g. frame 3 spans 0.333..0.444.
            float uvYMin    = animFrame * frameHeight;
            Rect frameRect  = new Rect(0f, uvYMin, 1f, frameHeight);

            // Centres the full-bar frame on the bottom bar's rectangle.
            float drawX     = posX + (barW - fullW) * 0.5f;
            float drawY     = posY + (barH - fullH) * 0.5f;
            Rect  fullRect  = new Rect(drawX, drawY, fullW, fullH);

            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(fullRect, texBarFull, frameRect);
        }
        else
        {
            // ── Normal bottom bar ────────────────────────────────────
            Rect bottomRect = new Rect(posX, posY, barW, barH);
            GUI.color = tint;
            GUI.DrawTexture(bottomRect, texBarBottom);

            // ── Normal top bar fill (clip by UV width) ───────────────
            if (texBarTop != null && displayCharge > 0.01f)
            {
                // Top bar sits slightly inset from bottom bar edges
                float padX   = 18f  * scale;
                // Fixed insets, scaled with the HUD, that place the fill inside the bar frame.
                float padTop = 12f  * scale;

                // Draw width and UV width both equal displayCharge, so the texture is cropped
                // rather than squashed, e.g. 0.5 shows the left half at half width.
                float topW   = texBarTop.width  * scale * displayCharge;
                float topH   = texBarTop.height * scale;

                // UV: clip left to charge fraction; use full V range [0..1]
                Rect topTexRect  = new Rect(0f, 0f, displayCharge, 1f);
                Rect topDrawRect = new Rect(posX + padX, posY + padTop, topW, topH);

                // Keeps the fade alpha while using the pulse RGB.
                GUI.color = new Color(fullBarPulseColor.r, fullBarPulseColor.g, fullBarPulseColor.b, uiAlpha);
                GUI.DrawTextureWithTexCoords(topDrawRect, texBarTop, topTexRect);
            }
        }

        // ── Mura overlay (left of bar) ────────────────────────────────
        if (texMura != null)
        {
            float muraW = texMura.width  * scale;
            float muraH = texMura.height * scale;

            // Appear just left of the bar's left edge, bottom-aligned with the bar
            float muraX = posX - muraW + (20f * scale);
            // The right edge overlaps the bar by 20 * scale, and the bottom sits 10 * scale below
            // the bar's bottom edge.
            float muraY = posY - muraH + barH + (10f * scale);

            Rect muraRect = new Rect(muraX, muraY, muraW, muraH);
            GUI.color = tint;
            GUI.DrawTexture(muraRect, texMura);
        }

        // Reset GUI state
        GUI.color = Color.white;

        // Drawn last so flashes cover the HUD.
        DrawScreenFlash();
    }

    static void DrawScreenFlash()
    {
        // GUI.color tints this white pixel, so one texture serves every flash and tint colour.
        if (flashTex == null)
        {
            flashTex = new Texture2D(1, 1);
            flashTex.SetPixel(0, 0, Color.white);
            flashTex.Apply();
        }

        Rect fullRect = new Rect(0, 0, Screen.width, Screen.height);

        // Ambient wind-up / release tint (fullscreen)
        if (ambientTintAlpha > 0.005f)
        {
            // Drawn first so an active impact flash layers on top.
            GUI.color = new Color(ambientTintColor.r, ambientTintColor.g, ambientTintColor.b, ambientTintColor.a * ambientTintAlpha);
            GUI.DrawTexture(fullRect, flashTex);
        }

        // Beam-parry impact flash (overrides / stacks over ambient tint)
        if (flashTicksLeft > 0)
        {
            // Linear fade, e.g. duration 20 with 5 left gives a quarter of the flash alpha.
            float fadePct = (float)flashTicksLeft / flashTotalTicks;
            float alpha = flashColor.a * fadePct;
            GUI.color = new Color(flashColor.r, flashColor.g, flashColor.b, alpha);
            GUI.DrawTexture(fullRect, flashTex);
            flashTicksLeft--;
        }

        // Restores the default so later GUI drawing is not tinted.
        GUI.color = Color.white;
    }
}
}
