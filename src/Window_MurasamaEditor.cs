/*
 * Builds a draggable editor window that, on every GUI pass, draws one of eight tabs of sliders and
 * checkboxes. The controls are bound straight to fields of a single animator component and to
 * static fields of the HUD and dimension slash classes, so each change takes effect at once. A
 * facing selector, shared by the scabbard, drafted scabbard and idle tabs, picks which of four
 * per-facing array slots is edited. Some geometry edits call the component's MarkMeshesDirty.
 * Buttons at the bottom fire a test slash toward the mouse, write the component's values to the
 * log as XML elements, or close the window.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace Murasama;

/// <summary>
/// Holds no tuning values of its own besides which tab and which facing are shown; every edited
/// value lives on the component passed in or on static fields of other classes.
/// </summary>
public class Window_MurasamaEditor : Window
{
    /// <summary>
    /// Selects which group of controls the body draws; the tab bar splits its width into eight
    /// equal buttons, one per member, in this order.
    /// </summary>
    private enum Tab
    {
        Slash,
        Scabbard,
        ScabbardDrafted,
        Idle,
        AoE,
        Charge,
        Dimension,
        Dash
    }

    /// <summary>
    /// The component that every slider reads and writes; it is set once in the constructor and is
    /// not null-checked before use, so the window needs a live component.
    /// </summary>
    private CompMurasamaAnimator comp;
    /// <summary>
    /// Facing chosen in the scabbard, drafted scabbard and idle tabs. Its AsInt value indexes the
    /// per-facing arrays, and it stays selected when switching between those tabs.
    /// </summary>
    private Rot4 currentRot = Rot4.South;
    private Tab currentTab = Tab.Slash;

    public override Vector2 InitialSize => new(450f, 750f);

    /// <summary>
    /// These flags leave the camera movable, let clicks around the window reach the map, and keep
    /// the window open on outside clicks, so the player can draft and turn the pawn while watching
    /// the edits; the window can also be dragged.
    /// </summary>
    public Window_MurasamaEditor(CompMurasamaAnimator comp)
    {
        this.comp = comp;
        preventCameraMotion = false;
        absorbInputAroundWindow = false;
        draggable = true;
        closeOnClickedOutside = false;
    }

    /// <summary>
    /// Called on every GUI pass. It rebuilds the whole layout each time, reading current values
    /// into the controls and writing the results straight back, so there is no separate apply step.
    /// Begin and End on the listing must stay paired around all drawing.
    /// </summary>
    public override void DoWindowContents(Rect inRect)
    {
        var list = new Listing_Standard();
        list.Begin(inRect);

        Text.Font = GameFont.Medium;
        list.Label("Murasama Live Editor");
        Text.Font = GameFont.Small;
        list.GapLine();

        // Tab Bar
        var tabRect = list.GetRect(24f);
        // Eight tabs share one row; for a 400 px wide row each button is 50 px, and button k
        // starts at x + k times tabWidth. Adding a tab means changing this divisor and every
        // offset below.
        var tabWidth = tabRect.width / 8f;
        if (Widgets.ButtonText(new Rect(tabRect.x, tabRect.y, tabWidth, 24f), "Slash", currentTab == Tab.Slash))
        {
            currentTab = Tab.Slash;
        }

        if (Widgets.ButtonText(new Rect(tabRect.x + tabWidth, tabRect.y, tabWidth, 24f), "Scab", currentTab == Tab.Scabbard))
        {
            currentTab = Tab.Scabbard;
        }

        if (Widgets.ButtonText(new Rect(tabRect.x + tabWidth * 2f, tabRect.y, tabWidth, 24f), "Scab(D)", currentTab == Tab.ScabbardDrafted))
        {
            currentTab = Tab.ScabbardDrafted;
        }

        if (Widgets.ButtonText(new Rect(tabRect.x + tabWidth * 3f, tabRect.y, tabWidth, 24f), "Idle", currentTab == Tab.Idle))
        {
            currentTab = Tab.Idle;
        }

        if (Widgets.ButtonText(new Rect(tabRect.x + tabWidth * 4f, tabRect.y, tabWidth, 24f), "AoE", currentTab == Tab.AoE))
        {
            currentTab = Tab.AoE;
        }

        if (Widgets.ButtonText(new Rect(tabRect.x + tabWidth * 5f, tabRect.y, tabWidth, 24f), "Charge", currentTab == Tab.Charge))
        {
            currentTab = Tab.Charge;
        }

        if (Widgets.ButtonText(new Rect(tabRect.x + tabWidth * 6f, tabRect.y, tabWidth, 24f), "Dimen", currentTab == Tab.Dimension))
        {
            currentTab = Tab.Dimension;
        }

        if (Widgets.ButtonText(new Rect(tabRect.x + tabWidth * 7f, tabRect.y, tabWidth, 24f), "Dash", currentTab == Tab.Dash))
        {
            currentTab = Tab.Dash;
        }

        list.Gap(10f);

        // Only frame count and taper changes call MarkMeshesDirty on this tab; the speed, size and
        // offset sliders are written with no such call.
        if (currentTab == Tab.Slash)
        {
            list.Label($"Animation Frames: {comp.customSlashFrameCount}");
            // The old value is kept so MarkMeshesDirty is called only when the slider actually
            // changed the count, not on every GUI pass.
            var oldFrameCount = comp.customSlashFrameCount;
            // The cast truncates the float slider, so a drag position of 12.8 stores 12; the top
            // value 30 is reached only at the far right end.
            comp.customSlashFrameCount = (int)list.Slider(comp.customSlashFrameCount, 1f, 30f);
            if (oldFrameCount != comp.customSlashFrameCount)
            {
                comp.MarkMeshesDirty();
            }

            list.Label($"Ticks Per Frame (Speed): {comp.customSlashTicksPerFrame}");
            comp.customSlashTicksPerFrame = (int)list.Slider(comp.customSlashTicksPerFrame, 1f, 15f);

            list.Label("Slash Size: " + comp.customSlashSize.ToString("F2"));
            comp.customSlashSize = list.Slider(comp.customSlashSize, 1f, 20f);

            list.Label("Forward Offset: " + comp.customForwardOffset.ToString("F2"));
            comp.customForwardOffset = list.Slider(comp.customForwardOffset, -10f, 10f);

            list.Label("Side Offset: " + comp.customSideOffset.ToString("F2"));
            comp.customSideOffset = list.Slider(comp.customSideOffset, -5f, 5f);

            list.Label("Rotation Offset: " + comp.customRotationOffset.ToString("F0") + " deg");
            comp.customRotationOffset = list.Slider(comp.customRotationOffset, -360f, 360f);

            list.Label("Perspective Front/Back (Taper): " + comp.customSlashTaperX.ToString("F2"));
            // Taper runs from -1 to 1. A change triggers MarkMeshesDirty through the same
            // compare-before-and-after pattern as the frame count.
            var oldTaper = comp.customSlashTaperX;
            comp.customSlashTaperX = list.Slider(comp.customSlashTaperX, -1f, 1f);
            if (oldTaper != comp.customSlashTaperX)
            {
                comp.MarkMeshesDirty();
            }
        }
        else if (currentTab is Tab.Scabbard or Tab.ScabbardDrafted or Tab.Idle)
        {
            // The three per-facing tabs share this facing row. Its four equal buttons are ordered
            // South, East, North, West, which differs from the AsInt order used to index the
            // arrays.
            list.Label("Select Facing (Draft pawn to test):");
            var facingRect = list.GetRect(24f);
            var width = facingRect.width / 4f;

            if (Widgets.ButtonText(new Rect(facingRect.x, facingRect.y, width, 24f), "South", currentRot == Rot4.South))
            {
                currentRot = Rot4.South;
            }

            if (Widgets.ButtonText(new Rect(facingRect.x + width, facingRect.y, width, 24f), "East", currentRot == Rot4.East))
            {
                currentRot = Rot4.East;
            }

            if (Widgets.ButtonText(new Rect(facingRect.x + width * 2f, facingRect.y, width, 24f), "North", currentRot == Rot4.North))
            {
                currentRot = Rot4.North;
            }

            if (Widgets.ButtonText(new Rect(facingRect.x + width * 3f, facingRect.y, width, 24f), "West", currentRot == Rot4.West))
            {
                currentRot = Rot4.West;
            }

            list.Gap(10f);

            // Index into the four-slot per-facing arrays for the chosen facing. The log printer
            // builds a Rot4 from the same index, so its tags match these slots.
            int i = currentRot.AsInt;

            if (currentTab == Tab.Scabbard)
            {
                list.CheckboxLabeled("Draw Scabbard Graphic", ref comp.customDrawScabbard);
                list.Label("Scabbard Size: " + comp.customScabbardSize.ToString("F2"));
                comp.customScabbardSize = list.Slider(comp.customScabbardSize, 0.5f, 3f);

                list.Label("Offset X (Sideways): " + comp.customScabbardOffsets[i].x.ToString("F2"));
                // Offsets are Vector2 values whose y holds the map Z offset. Each slider rebuilds
                // the element with a new vector and copies the other component unchanged, so
                // moving X leaves Z alone.
                comp.customScabbardOffsets[i] = new Vector2(list.Slider(comp.customScabbardOffsets[i].x, -3f, 3f), comp.customScabbardOffsets[i].y);

                list.Label("Offset Z (Up/Down): " + comp.customScabbardOffsets[i].y.ToString("F2"));
                comp.customScabbardOffsets[i] = new Vector2(comp.customScabbardOffsets[i].x, list.Slider(comp.customScabbardOffsets[i].y, -3f, 3f));

                list.Label("Rotation: " + comp.customScabbardRots[i].ToString("F0") + " deg");
                comp.customScabbardRots[i] = list.Slider(comp.customScabbardRots[i], -360f, 360f);

                list.Label("Perspective Front/Back (Taper): " + comp.customScabbardTapers[i].ToString("F2"));
                // Taper and flip are captured before their controls, so a single check after both
                // can decide whether MarkMeshesDirty is needed. The front flag is not part of that
                // check.
                var oldTaper = comp.customScabbardTapers[i];
                comp.customScabbardTapers[i] = list.Slider(comp.customScabbardTapers[i], -1f, 1f);

                var oldFlip = comp.customScabbardFlips[i];
                // The checkbox takes the array element by ref and toggles it in place.
                list.CheckboxLabeled("Invert / Mirror Texture", ref comp.customScabbardFlips[i]);

                list.CheckboxLabeled("Draw In Front of Pawn", ref comp.customScabbardFronts[i]);

                if (oldTaper != comp.customScabbardTapers[i] || oldFlip != comp.customScabbardFlips[i])
                {
                    comp.MarkMeshesDirty();
                }

                list.Gap(10f);
                // Copies offset, rotation, taper and flip for all four facings from the idle
                // arrays at once; the front flags and the scabbard size are left as they are.
                // MarkMeshesDirty runs once after the loop, since tapers and flips may have
                // changed.
                if (list.ButtonText("Copy ALL Rotations from Weapon Idle"))
                {
                    for (int rotIndex = 0; rotIndex < 4; rotIndex++)
                    {
                        comp.customScabbardOffsets[rotIndex] = comp.customIdleOffsets[rotIndex];
                        comp.customScabbardRots[rotIndex] = comp.customIdleRots[rotIndex];
                        comp.customScabbardTapers[rotIndex] = comp.customIdleTapers[rotIndex];
                        comp.customScabbardFlips[rotIndex] = comp.customIdleFlips[rotIndex];
                    }
                    comp.MarkMeshesDirty();
                }
            }
            else if (currentTab == Tab.ScabbardDrafted)
            {
                // Size and the draw flag are the same fields the normal scabbard tab edits; only
                // the per-facing values below have separate drafted arrays.
                list.CheckboxLabeled("Draw Scabbard Graphic", ref comp.customDrawScabbard);
                list.Label("Scabbard Size: " + comp.customScabbardSize.ToString("F2"));
                comp.customScabbardSize = list.Slider(comp.customScabbardSize, 0.5f, 3f);

                list.Label("Drafted - Offset X: " + comp.customScabbardDraftedOffsets[i].x.ToString("F2"));
                comp.customScabbardDraftedOffsets[i] = new Vector2(list.Slider(comp.customScabbardDraftedOffsets[i].x, -3f, 3f), comp.customScabbardDraftedOffsets[i].y);

                list.Label("Drafted - Offset Z: " + comp.customScabbardDraftedOffsets[i].y.ToString("F2"));
                comp.customScabbardDraftedOffsets[i] = new Vector2(comp.customScabbardDraftedOffsets[i].x, list.Slider(comp.customScabbardDraftedOffsets[i].y, -3f, 3f));

                list.Label("Drafted - Rotation: " + comp.customScabbardDraftedRots[i].ToString("F0") + " deg");
                comp.customScabbardDraftedRots[i] = list.Slider(comp.customScabbardDraftedRots[i], -360f, 360f);

                list.Label("Drafted - Taper: " + comp.customScabbardDraftedTapers[i].ToString("F2"));
                var oldTaper = comp.customScabbardDraftedTapers[i];
                comp.customScabbardDraftedTapers[i] = list.Slider(comp.customScabbardDraftedTapers[i], -1f, 1f);

                var oldFlip = comp.customScabbardDraftedFlips[i];
                list.CheckboxLabeled("Drafted - Flip", ref comp.customScabbardDraftedFlips[i]);

                list.CheckboxLabeled("Drafted - Draw In Front", ref comp.customScabbardDraftedFronts[i]);

                if (oldTaper != comp.customScabbardDraftedTapers[i] || oldFlip != comp.customScabbardDraftedFlips[i])
                {
                    comp.MarkMeshesDirty();
                }

                list.Gap(10f);
                // Seeds all four drafted facings from the normal scabbard arrays, again leaving
                // the front flags untouched, then calls MarkMeshesDirty once.
                if (list.ButtonText("Copy From Normal Scabbard"))
                {
                    for (int rotIndex = 0; rotIndex < 4; rotIndex++)
                    {
                        comp.customScabbardDraftedOffsets[rotIndex] = comp.customScabbardOffsets[rotIndex];
                        comp.customScabbardDraftedRots[rotIndex] = comp.customScabbardRots[rotIndex];
                        comp.customScabbardDraftedTapers[rotIndex] = comp.customScabbardTapers[rotIndex];
                        comp.customScabbardDraftedFlips[rotIndex] = comp.customScabbardFlips[rotIndex];
                    }
                    comp.MarkMeshesDirty();
                }
            }
            else if (currentTab == Tab.Idle)
            {
                // Idle values use their own arrays, separate from both scabbard sets; the scabbard
                // tab's copy button reads from these arrays.
                list.Label("Offset X (Sideways): " + comp.customIdleOffsets[i].x.ToString("F2"));
                comp.customIdleOffsets[i] = new Vector2(list.Slider(comp.customIdleOffsets[i].x, -3f, 3f), comp.customIdleOffsets[i].y);

                list.Label("Offset Z (Up/Down): " + comp.customIdleOffsets[i].y.ToString("F2"));
                comp.customIdleOffsets[i] = new Vector2(comp.customIdleOffsets[i].x, list.Slider(comp.customIdleOffsets[i].y, -3f, 3f));

                list.Label("Aim Angle (Rotation): " + comp.customIdleRots[i].ToString("F0") + " deg");
                comp.customIdleRots[i] = list.Slider(comp.customIdleRots[i], -360f, 360f);

                list.Label("Perspective (Taper): " + comp.customIdleTapers[i].ToString("F2"));
                var oldTaper = comp.customIdleTapers[i];
                comp.customIdleTapers[i] = list.Slider(comp.customIdleTapers[i], -1f, 1f);

                var oldFlip = comp.customIdleFlips[i];
                list.CheckboxLabeled("Invert / Mirror Texture", ref comp.customIdleFlips[i]);

                list.CheckboxLabeled("Draw In Front of Pawn", ref comp.customIdleFronts[i]);

                if (oldTaper != comp.customIdleTapers[i] || oldFlip != comp.customIdleFlips[i])
                {
                    comp.MarkMeshesDirty();
                }

                list.Gap(10f);
                // This value is not per facing, so it applies whichever facing is selected above.
                // Like the other tick sliders, it is truncated to an int.
                list.Label($"Weapon Animation Speed (Ticks): {comp.customWeaponTicksPerFrame}");
                comp.customWeaponTicksPerFrame = (int)list.Slider(comp.customWeaponTicksPerFrame, 1f, 10f);
            }
        }
        else if (currentTab == Tab.AoE)
        {
            // AoE toggles and sliders write component fields directly, with no MarkMeshesDirty
            // call anywhere on this tab.
            list.CheckboxLabeled("Enable AoE Damage", ref comp.customAoeEnabled);
            list.CheckboxLabeled("Show Debug Graphic (God Mode)", ref comp.customAoeShowDebug);
            list.Gap(10f);

            list.Label("AoE Radius: " + comp.customAoeSize.ToString("F2"));
            comp.customAoeSize = list.Slider(comp.customAoeSize, 1f, 15f);

            list.Label("AoE Arc (360 = Full Circle): " + comp.customAoeArc.ToString("F0") + "°");
            comp.customAoeArc = list.Slider(comp.customAoeArc, 10f, 360f);

            list.Label("Rotation Offset: " + comp.customAoeRotationOffset.ToString("F0") + "°");
            comp.customAoeRotationOffset = list.Slider(comp.customAoeRotationOffset, -180f, 180f);

            // P0 shows the factor as a whole percentage, so 1.5 reads as 150 percent; the stored
            // value stays the raw factor between 0 and 2.
            list.Label("Area Damage Multiplier: " + comp.customAoeDamageFactor.ToString("P0"));
            comp.customAoeDamageFactor = list.Slider(comp.customAoeDamageFactor, 0f, 2f);

            list.Label("Width Scale (Horizontal): " + comp.customAoeScaleX.ToString("F2"));
            comp.customAoeScaleX = list.Slider(comp.customAoeScaleX, 0.1f, 3f);

            list.Label("Length Scale (Vertical): " + comp.customAoeScaleZ.ToString("F2"));
            comp.customAoeScaleZ = list.Slider(comp.customAoeScaleZ, 0.1f, 3f);

            list.CheckboxLabeled("Hit Buildings/Structures", ref comp.customAoeHitBuildings);
            list.CheckboxLabeled("Hit Friendly Pawns", ref comp.customAoeHitFriends);

            list.Gap(20f);
            list.Label("Note: AoE damage triggers on all hits when Slash Mode is active.");
        }
        else if (currentTab == Tab.Charge)
        {
            list.Label("HUD & Charge Settings");
            list.GapLine();

            // Edits the static charge on the HUD class directly rather than a field of the
            // component, so the change applies to that shared value; a charge of 0.37 is shown as
            // 37%.
            list.Label("CURRENT CHARGE: " + (GameComponent_MurasamaHUD.charge * 100f).ToString("F0") + "%");
            GameComponent_MurasamaHUD.charge = list.Slider(GameComponent_MurasamaHUD.charge, 0f, 1f);

            list.Gap(10f);
            list.Label("Charge Per Hit: " + (comp.customHudChargePerHit * 100f).ToString("F0") + "%");
            comp.customHudChargePerHit = list.Slider(comp.customHudChargePerHit, 0.01f, 1f);

            // The decay value is small, so the label multiplies it by 1000: 0.005 reads as 5.0
            // promille, and the slider's 0 to 0.02 range shows as 0 to 20 promille.
            list.Label("Charge Decay Rate: " + (comp.customHudChargeDecay * 1000f).ToString("F1") + " promille");
            comp.customHudChargeDecay = list.Slider(comp.customHudChargeDecay, 0f, 0.02f);

            list.Label("HUD Scale: " + comp.customHudScale.ToString("F2"));
            comp.customHudScale = list.Slider(comp.customHudScale, 0.5f, 5.0f);

            list.Label("HUD Offset X: " + comp.customHudOffset.x.ToString("F0"));
            // The HUD offset is assigned per component, so x and y can be written directly without
            // rebuilding the vector.
            comp.customHudOffset.x = list.Slider(comp.customHudOffset.x, -1000f, 1000f);

            list.Label("HUD Offset Y: " + comp.customHudOffset.y.ToString("F0"));
            comp.customHudOffset.y = list.Slider(comp.customHudOffset.y, -1000f, 1000f);

            list.Label("Max Charge Duration: " + comp.customHudMaxChargeDuration.ToString("F1") + "s");
            comp.customHudMaxChargeDuration = list.Slider(comp.customHudMaxChargeDuration, 1f, 60f);
        }
        else if (currentTab == Tab.Dimension)
        {
            list.Label("Dimension Slash (Unity Effects)");
            list.GapLine();
            // Every control on this tab except mirror distortion writes static fields of the
            // dimension slash utility, which are shared rather than per component. None of these
            // static fields appear in the printed XML.
            list.CheckboxLabeled("Show Range Circle (Visual Debug)", ref MurasamaDimensionSlashUtility.ShowRangeCircle);
            list.Gap(10f);
            list.Label("Slash Thickness: " + MurasamaDimensionSlashUtility.SlashThickness.ToString("F4"));
            MurasamaDimensionSlashUtility.SlashThickness = list.Slider(MurasamaDimensionSlashUtility.SlashThickness, 0.005f, 0.2f);

            list.Label("Minimum Length: " + MurasamaDimensionSlashUtility.SlashLengthMin.ToString("F1"));
            MurasamaDimensionSlashUtility.SlashLengthMin = list.Slider(MurasamaDimensionSlashUtility.SlashLengthMin, 1f, 50f);

            list.Label("Maximum Length: " + MurasamaDimensionSlashUtility.SlashLengthMax.ToString("F1"));
            MurasamaDimensionSlashUtility.SlashLengthMax = list.Slider(MurasamaDimensionSlashUtility.SlashLengthMax, 1f, 50f);

            list.Label($"Slash Count: {MurasamaDimensionSlashUtility.SlashCount}");
            MurasamaDimensionSlashUtility.SlashCount = (int)list.Slider(MurasamaDimensionSlashUtility.SlashCount, 1f, 100f);

            list.Gap(10f);
            list.Label("Ability Radius: " + MurasamaDimensionSlashUtility.AbilityRadius.ToString("F1"));
            MurasamaDimensionSlashUtility.AbilityRadius = list.Slider(MurasamaDimensionSlashUtility.AbilityRadius, 1f, 20f);

            // Mirror distortion is the one component field on this tab, and it is printed under
            // the cinematic heading in the log.
            list.Label("Mirror Distortion Offset: " + comp.customMirrorDistortion.ToString("F3"));
            comp.customMirrorDistortion = list.Slider(comp.customMirrorDistortion, 0f, 0.2f);
        }
        else if (currentTab == Tab.Dash)
        {
            list.Label("Scarlet Dash Settings");
            list.GapLine();
            
            list.Label("Dash Range: " + comp.customDashRange.ToString("F1") + " cells");
            comp.customDashRange = list.Slider(comp.customDashRange, 5f, 50f);
            
            list.Label($"Dash Duration: {comp.customDashDurationTicks} ticks (Higher = Slower)");
            // Truncated to an int; as the label states, more ticks means a slower dash.
            comp.customDashDurationTicks = (int)list.Slider(comp.customDashDurationTicks, 5f, 60f);
            
            list.Label("Charge Cost per Dash: " + (comp.customDashChargeCost * 100f).ToString("F0") + "%");
            comp.customDashChargeCost = list.Slider(comp.customDashChargeCost, 0f, 1f);
            
            list.Gap(10f);
            list.Label("Impact Particles (Fire)");
            list.Label($"Particle Count: {comp.customDashImpactParticleCount}");
            comp.customDashImpactParticleCount = (int)list.Slider(comp.customDashImpactParticleCount, 0f, 100f);
            
            list.Label("Particle Size: " + comp.customDashImpactParticleSize.ToString("F2"));
            comp.customDashImpactParticleSize = list.Slider(comp.customDashImpactParticleSize, 0.1f, 5f);
            
            list.Label("Impact Distance (Force): " + comp.customDashImpactParticleVelocity.ToString("F1"));
            comp.customDashImpactParticleVelocity = list.Slider(comp.customDashImpactParticleVelocity, 1f, 20f);
            
            list.Gap(20f);
            list.Label("Note: Dash is only available when Slash Mode (Let's Dance!) is active.");
        }

        list.Gap(20f);
        // Shown on every tab, below whichever tab's controls were drawn.
        if (list.ButtonText("Trigger Test Slash"))
        {
            var angle = 0f;
            // Unless a pawn has the weapon equipped the angle stays 0. Then the angle is the flat
            // direction from the pawn's draw position to the mouse on the map; AngleFlat ignores
            // height, so a cursor three cells due east gives 90 degrees.
            if ((comp.ParentHolder as Pawn_EquipmentTracker)?.pawn is Pawn pawn)
            {
                var mousePos = UI.MouseMapPosition();
                var pawnPos = pawn.DrawPos;
                angle = (mousePos - pawnPos).AngleFlat();
            }

            comp.TriggerSlash(angle, 1, 1f);
        }

        if (list.ButtonText("Print ALL Values to Log"))
        {
            PrintValuesToLog();
        }

        if (list.ButtonText("Close"))
        {
            Close();
        }

        list.End();
    }

    /// <summary>
    /// Builds one XML-style text block from the component's values in a fixed order: slash,
    /// scabbard, drafted scabbard, idle, AoE, HUD, mirror distortion and dash. Booleans go through
    /// ToLower, so True becomes true. Vectors are written as "(x, z)" with three decimals, for
    /// example (0.250, -0.100).
    /// </summary>
    private void PrintValuesToLog()
    {
        var log = "[Murasama XML Values]\n\n";
        log += "<!-- COPY PASTE THIS INTO Murasama_Weapon.xml INSIDE <comps> -->\n";
        log += $"<slashFrameCount>{comp.customSlashFrameCount}</slashFrameCount>\n";
        log += $"<slashTicksPerFrame>{comp.customSlashTicksPerFrame}</slashTicksPerFrame>\n";
        log += "<slashSize>" + comp.customSlashSize.ToString("F2") + "</slashSize>\n";
        log += "<slashForwardOffset>" + comp.customForwardOffset.ToString("F2") + "</slashForwardOffset>\n";
        log += "<slashSideOffset>" + comp.customSideOffset.ToString("F2") + "</slashSideOffset>\n";
        // The rotation offset is printed with two decimals, although the slider label rounds to
        // whole degrees, so the log can show fractions the window hides.
        log += "<slashRotationOffset>" + comp.customRotationOffset.ToString("F2") + "</slashRotationOffset>\n";
        log += "<slashTaperX>" + comp.customSlashTaperX.ToString("F3") + "</slashTaperX>\n\n";

        log += "<drawScabbard>" + comp.customDrawScabbard.ToString().ToLower() + "</drawScabbard>\n";
        log += "<scabbardSize>" + comp.customScabbardSize.ToString("F2") + "</scabbardSize>\n";

        // The Rot4 is built from the same index i used for the arrays, so each tag ends in the
        // name of the facing that slot belongs to, giving one block of five elements per facing.
        for (int i = 0; i < 4; i++)
        {
            var rot = new Rot4(i).ToString();
            log += "<scabbardOffset" + rot + ">(" + comp.customScabbardOffsets[i].x.ToString("F3") + ", " + comp.customScabbardOffsets[i].y.ToString("F3") + ")</scabbardOffset" + rot + ">\n";
            log += "<scabbardRot" + rot + ">" + comp.customScabbardRots[i].ToString("F2") + "</scabbardRot" + rot + ">\n";
            log += "<scabbardTaper" + rot + ">" + comp.customScabbardTapers[i].ToString("F3") + "</scabbardTaper" + rot + ">\n";
            log += "<scabbardFlip" + rot + ">" + comp.customScabbardFlips[i].ToString().ToLower() + "</scabbardFlip" + rot + ">\n";
            log += "<scabbardFront" + rot + ">" + comp.customScabbardFronts[i].ToString().ToLower() + "</scabbardFront" + rot + ">\n\n";
        }

        log += "<!-- Drafted Scabbard Positions -->\n";
        for (int i = 0; i < 4; i++)
        {
            var rot = new Rot4(i).ToString();
            log += "<scabbardDraftedOffset" + rot + ">(" + comp.customScabbardDraftedOffsets[i].x.ToString("F3") + ", " + comp.customScabbardDraftedOffsets[i].y.ToString("F3") + ")</scabbardDraftedOffset" + rot + ">\n";
            log += "<scabbardDraftedRot" + rot + ">" + comp.customScabbardDraftedRots[i].ToString("F2") + "</scabbardDraftedRot" + rot + ">\n";
            log += "<scabbardDraftedTaper" + rot + ">" + comp.customScabbardDraftedTapers[i].ToString("F3") + "</scabbardDraftedTaper" + rot + ">\n";
            log += "<scabbardDraftedFlip" + rot + ">" + comp.customScabbardDraftedFlips[i].ToString().ToLower() + "</scabbardDraftedFlip" + rot + ">\n";
            log += "<scabbardDraftedFront" + rot + ">" + comp.customScabbardDraftedFronts[i].ToString().ToLower() + "</scabbardDraftedFront" + rot + ">\n\n";
        }

        // Idle blocks follow the same per-facing pattern. The weapon ticks per frame set on the
        // idle tab is not among the printed elements.
        for (int i = 0; i < 4; i++)
        {
            var rot = new Rot4(i).ToString();
            log += "<idleOffset" + rot + ">(" + comp.customIdleOffsets[i].x.ToString("F3") + ", " + comp.customIdleOffsets[i].y.ToString("F3") + ")</idleOffset" + rot + ">\n";
            log += "<idleRot" + rot + ">" + comp.customIdleRots[i].ToString("F2") + "</idleRot" + rot + ">\n";
            log += "<idleTaper" + rot + ">" + comp.customIdleTapers[i].ToString("F3") + "</idleTaper" + rot + ">\n";
            log += "<idleFlip" + rot + ">" + comp.customIdleFlips[i].ToString().ToLower() + "</idleFlip" + rot + ">\n";
            log += "<idleFront" + rot + ">" + comp.customIdleFronts[i].ToString().ToLower() + "</idleFront" + rot + ">\n\n";
        }

        log += "<!-- AoE Settings -->\n";
        log += "<aoeEnabled>" + comp.customAoeEnabled.ToString().ToLower() + "</aoeEnabled>\n";
        log += "<aoeSize>" + comp.customAoeSize.ToString("F2") + "</aoeSize>\n";
        log += "<aoeArc>" + comp.customAoeArc.ToString("F2") + "</aoeArc>\n";
        log += "<aoeRotationOffset>" + comp.customAoeRotationOffset.ToString("F2") + "</aoeRotationOffset>\n";
        log += "<aoeDamageFactor>" + comp.customAoeDamageFactor.ToString("F2") + "</aoeDamageFactor>\n";
        log += "<aoeScaleX>" + comp.customAoeScaleX.ToString("F2") + "</aoeScaleX>\n";
        log += "<aoeScaleZ>" + comp.customAoeScaleZ.ToString("F2") + "</aoeScaleZ>\n";
        log += "<aoeHitBuildings>" + comp.customAoeHitBuildings.ToString().ToLower() + "</aoeHitBuildings>\n";
        log += "<aoeHitFriends>" + comp.customAoeHitFriends.ToString().ToLower() + "</aoeHitFriends>\n";
        log += "<aoeShowDebug>" + comp.customAoeShowDebug.ToString().ToLower() + "</aoeShowDebug>\n\n";

        log += "<!-- HUD Settings -->\n";
        log += "<hudChargePerHit>" + comp.customHudChargePerHit.ToString("F3") + "</hudChargePerHit>\n";
        // Four decimals are used because decay values sit between 0 and 0.02; two decimals would
        // round 0.0045 down to 0.00.
        log += "<hudChargeDecay>" + comp.customHudChargeDecay.ToString("F4") + "</hudChargeDecay>\n";
        log += "<hudScale>" + comp.customHudScale.ToString("F2") + "</hudScale>\n";
        // F0 rounds the HUD offset to whole numbers, so an x of 12.6 is written as 13.
        log += "<hudOffset>(" + comp.customHudOffset.x.ToString("F0") + ", " + comp.customHudOffset.y.ToString("F0") + ")</hudOffset>\n";
        log += "<hudMaxChargeDuration>" + comp.customHudMaxChargeDuration.ToString("F1") + "</hudMaxChargeDuration>\n\n";

        log += "<!-- Cinematic Settings -->\n";
        log += "<mirrorDistortion>" + comp.customMirrorDistortion.ToString("F3") + "</mirrorDistortion>\n\n";

        log += "<!-- Dash Settings -->\n";
        log += "<dashRange>" + comp.customDashRange.ToString("F1") + "</dashRange>\n";
        log += $"<dashDurationTicks>{comp.customDashDurationTicks}</dashDurationTicks>\n";
        log += "<dashChargeCost>" + comp.customDashChargeCost.ToString("F2") + "</dashChargeCost>\n";
        log += $"<dashImpactParticleCount>{comp.customDashImpactParticleCount}</dashImpactParticleCount>\n";
        log += "<dashImpactParticleSize>" + comp.customDashImpactParticleSize.ToString("F2") + "</dashImpactParticleSize>\n";
        log += "<dashImpactParticleVelocity>" + comp.customDashImpactParticleVelocity.ToString("F2") + "</dashImpactParticleVelocity>\n\n";

        // The whole block goes out as a single log message, with the current charge and the
        // dimension utility statics left out of it.
        Log.Message(log);
    }
}
