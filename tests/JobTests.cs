/*
 * Drives the mod's abilities through a Session using text commands such as tick, frame, cast,
 * draft, attack, hit, click, drag and save. The tests assert on the static charge in
 * GameComponent_MurasamaHUD, hit points, positions, gizmo labels and disabled reasons, the editor
 * window and saved comp values. Start resets every static the mod keeps before building a Session,
 * and Armed adds a cast and a draft. Click and Gizmo find a colonist gizmo by the start of its
 * label. Expected numbers rest on Rand.Seed being fixed, so a change to a cost, decay rate or
 * damage value shows up here as an exact mismatch.
 */
using System.Linq;
using System.Reflection;
using Example;
using RimWorld;
using Verse;
using Xunit;

namespace Murasama.Tests
{
    public class JobTests
    {
        /// <summary>The mod keeps its state in statics, as the game process would; each test starts a fresh game.</summary>
        public static Session Start(float charge = 0f)
        {
            // Static fields outlive a single test. They must be cleared before the Session is
            // built so a dash or max-charge hold from an earlier test cannot leak in.
            GameComponent_MurasamaHUD.maxChargeTimer = 0f;
            MurasamaDashUtility.activeDashes.Clear();
            DebugSettings.godMode = false;
            // A fixed seed keeps random rolls repeatable, which the exact hit point checks depend
            // on.
            Rand.Seed = 1;
            var s = new Session();
            // Resets the private static lastSoundTick by reflection. If the field is renamed or
            // made non-static, GetField returns null and SetValue throws a NullReferenceException.
            typeof(CompAbilityEffect_MurasamaSlash).GetField("lastSoundTick", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, -1);
            StandIn.ClearRecords();
            // The requested charge is assigned after the Session is built and the records are
            // cleared, so it is the value the first command sees.
            GameComponent_MurasamaHUD.charge = charge;
            return s;
        }

        public static Session Armed(float charge)
        {
            var s = Start(charge);
            s.Run("cast");
            s.Run("draft");
            return s;
        }

        /// <summary>
        /// FindIndex counts over all gizmos, not just Commands, so the index matches the full list
        /// that the click command receives. With no match it yields -1, and an empty cell leaves a
        /// trailing space in the command.
        /// </summary>
        public static string Click(Session s, string label, string cell = "")
        {
            var gizmos = s.colonist.GetGizmos().ToList();
            int i = gizmos.FindIndex(g => g is Command c && c.Label.StartsWith(label));
            return s.Run($"click {i} {cell}");
        }

        /// <summary>
        /// First throws InvalidOperationException when no Command label starts with the text.
        /// </summary>
        static Command Gizmo(Session s, string label) =>
            s.colonist.GetGizmos().OfType<Command>().First(c => c.Label.StartsWith(label));

        [Fact]
        public void SlashModeAbilityTogglesTheHediffWithSoundMessagesAndTooltip()
        {
            var s = Start();
            s.Run("tick 151");
            // The first cast turns slash mode on, plays the LetsDance sound and reports ON. The
            // second cast reports OFF, and the third cast's output carries no LetsDance sound.
            string on = s.Run("cast");
            Assert.Contains("sound: Murasama_LetsDance", on);
            Assert.Contains("slash mode ON", on);
            Assert.Contains("deactivate", Gizmo(s, "Let's Dance").Desc);
            Assert.Contains("slash mode OFF", s.Run("cast"));
            Assert.False(CompAbilityEffect_MurasamaSlash.IsSlashModeActive(s.colonist));
            Assert.DoesNotContain("LetsDance", s.Run("cast"));
            // Single asserts the colonist has exactly one ability carrying exactly one slash
            // effect comp.
            var effect = s.colonist.abilities.abilities.Single().EffectComps.OfType<CompAbilityEffect_MurasamaSlash>().Single();
            Assert.True(effect.Valid(s.colonist));
            // Dropping the weapon makes the same effect report invalid for the colonist.
            s.Run("drop");
            Assert.False(effect.Valid(s.colonist));
        }

        [Fact]
        public void ChargeDecaysPerFrameHoldsAtMaxAndTheBarIsDrawnAndDragged()
        {
            var s = Armed(0.5f);
            s.Run("frame");
            // One frame lowers charge by 0.002, from 0.5 to 0.498.
            Assert.Equal(0.498f, GameComponent_MurasamaHUD.charge, 4);
            // The game calls the GUI hook for each event of a frame; only one frame's time passes.
            UnityEngine.Event.current = new UnityEngine.Event { type = UnityEngine.EventType.Layout };
            Current.Game.GetComponent<GameComponent_MurasamaHUD>().GameComponentOnGUI();
            // The extra Layout call must cost no charge: after the Repaint frame charge is 0.496,
            // not 0.494.
            UnityEngine.Event.current = new UnityEngine.Event { type = UnityEngine.EventType.Repaint };
            s.Run("frame");
            Assert.Equal(0.496f, GameComponent_MurasamaHUD.charge, 4);
            Assert.Contains(StandIn.Gui, g => g.Contains("UI/SwordStanceBottom"));
            GameComponent_MurasamaHUD.AddCharge(1f, 2f);
            // Three 0.5 s frames (1.5 s) leave charge at exactly 1. Two more (2.5 s in all) let it
            // fall below 1.
            s.Run("frame 0.5 3");
            Assert.Equal(1f, GameComponent_MurasamaHUD.charge);
            s.Run("frame 0.5 2");
            Assert.True(GameComponent_MurasamaHUD.charge < 1f);
            var comp = s.weapon.GetComp<CompMurasamaAnimator>();
            // Dragging from (1800, 950) by -100 on x should leave the comp's HUD offset x at -140.
            s.Run("drag 1800 950 -100 0");
            Assert.Equal(-140f, comp.customHudOffset.x, 3);
        }

        [Fact]
        public void ChargeSpeedsMovementAndAttacksAndReducesIncomingDamage()
        {
            var s = Start(0.6f);
            // At 0.6 charge, move speed is 4.6 × 1.85, the weapon's cooldown multiplier is 0.8,
            // and a 100 point cut costs 85 hit points.
            Assert.Equal(4.6f * 1.85f, s.colonist.GetStatValue(StatDefOf.MoveSpeed), 3);
            Assert.Equal(0.8f, s.weapon.GetStatValue(StatDefOf.MeleeWeapon_CooldownMultiplier), 3);
            int before = s.colonist.HitPoints;
            s.colonist.TakeDamage(new DamageInfo(DamageDefOf.Cut, 100f));
            Assert.Equal(before - 85, s.colonist.HitPoints);
        }

        [Fact]
        public void ParryBlocksHitsForChargeRefusesAttacksAndEndsWithoutCharge()
        {
            var s = Armed(0.5f);
            Click(s, "Parry");
            Assert.True(MurasamaParryUtility.IsParrying(s.colonist));
            Assert.Equal("Parry (ON)", Gizmo(s, "Parry").Label);
            int before = s.colonist.HitPoints;
            // A parried hit leaves hit points unchanged, plays the parry sound and costs 0.01
            // charge (0.5 to 0.49).
            string hit = s.Run("hit 0");
            Assert.Contains("Murasama_Parry", hit);
            Assert.Equal(before, s.colonist.HitPoints);
            Assert.Equal(0.49f, GameComponent_MurasamaHUD.charge, 4);
            Assert.Contains("attack made: False", s.Run("attack 0"));
            Assert.Contains("Cannot cast while parrying.", s.Run("cast"));
            // Sixty ticks of parrying cost another 0.01, from 0.49 to 0.48.
            s.Run("tick 60");
            Assert.Equal(0.48f, GameComponent_MurasamaHUD.charge, 4);
            // With almost no charge left, one tick is enough to end the parry.
            GameComponent_MurasamaHUD.charge = 0.0001f;
            s.Run("tick 1");
            Assert.False(MurasamaParryUtility.IsParrying(s.colonist));
        }

        [Fact]
        public void CounterNegatesTheNextHitAndStrikesBackThreeTimes()
        {
            var s = Armed(0.6f);
            // Counter costs 0.5 charge, from 0.6 to 0.1, and plays the sheathe sound.
            Assert.Contains("Murasama_Sheathe", Click(s, "Counter"));
            Assert.Equal(0.1f, GameComponent_MurasamaHUD.charge, 4);
            s.Run("tick 20");
            int before = s.colonist.HitPoints, raider = s.hostiles[0].HitPoints;
            string hit = s.Run("hit 0");
            Assert.Contains("Murasama_CounterAttack", hit);
            Assert.Contains("counter", hit.ToLower().Split('\n').First(l => l.StartsWith("message")));
            Assert.Equal(before, s.colonist.HitPoints);
            var d = s.colonist.Position - s.hostiles[0].Position;
            // After the counter the colonist stands within one cell of the raider on both axes and
            // is no longer at (10, 0, 10). The raider loses at least 380, which is two times 190.
            Assert.True(System.Math.Abs(d.x) <= 1 && System.Math.Abs(d.z) <= 1 && s.colonist.Position != new IntVec3(10, 0, 10));
            Assert.True(raider - s.hostiles[0].HitPoints >= 2 * 190);
        }

        [Fact]
        public void ScarletDashRunsAlongTheLineToTheWallHitsOnTheWayAndBurstsAtAStruckTarget()
        {
            var s = Armed(0.5f);
            int raider = s.hostiles[0].HitPoints;
            var wall = s.map.listerThings.AllThings.First(t => t.def.defName == "Wall");
            int wallHp = wall.HitPoints;
            // The dash costs 0.4 (0.5 to 0.1), and the colonist takes no damage while dashing.
            Click(s, "Scarlet Dash", "25 10");
            Assert.Equal(0.1f, GameComponent_MurasamaHUD.charge, 4);
            Assert.True(MurasamaDashUtility.IsDashing(s.colonist));
            int hp = s.colonist.HitPoints;
            s.colonist.TakeDamage(new DamageInfo(DamageDefOf.Cut, 100f));
            Assert.Equal(hp, s.colonist.HitPoints);
            // Twenty frames of 0.0167 s. The colonist stops at (19, 0, 10), short of the target
            // (25, 10), having damaged both the raider and the wall.
            s.Run("frame 0.0167 20");
            Assert.False(MurasamaDashUtility.IsDashing(s.colonist));
            Assert.Equal(new IntVec3(19, 0, 10), s.colonist.Position);
            Assert.True(s.hostiles[0].HitPoints < raider);
            Assert.True(wall.HitPoints < wallHp);
            GameComponent_MurasamaHUD.charge = 0.5f;
            // Charge is refilled for a second dash to (12, 12), which ends on that cell and emits
            // the fire particle fleck.
            Click(s, "Scarlet Dash", "12 12");
            string impact = s.Run("frame 0.0167 20");
            Assert.Equal(new IntVec3(12, 0, 12), s.colonist.Position);
            Assert.Contains("MurasamaFireParticle", impact);
        }

        [Fact]
        public void DimensionSlashPausesThenCutsEveryHostileInRangeAndResumes()
        {
            var s = Armed(1f);
            Click(s, "Dimension Slash");
            // The click pauses the game and spends all the charge.
            Assert.Equal(TimeSpeed.Paused, Find.TickManager.CurTimeSpeed);
            Assert.Equal(0f, GameComponent_MurasamaHUD.charge);
            var wall = s.map.listerThings.AllThings.First(t => t.def.defName == "Wall");
            int raider = s.hostiles[0].HitPoints, brute = s.hostiles[1].HitPoints, wallHp = wall.HitPoints, own = s.colonist.HitPoints;
            // After 24 frames of 0.1 s, each hostile has lost exactly 375. The wall is damaged or
            // destroyed, the colonist is unhurt and time runs again.
            s.Run("frame 0.1 24");
            Assert.Equal(raider - 375, s.hostiles[0].HitPoints);
            Assert.Equal(brute - 375, s.hostiles[1].HitPoints);
            Assert.True(wall.Destroyed || wall.HitPoints < wallHp);
            Assert.Equal(own, s.colonist.HitPoints);
            Assert.NotEqual(TimeSpeed.Paused, Find.TickManager.CurTimeSpeed);
            // After 23 more frames (47 in all) the sequence is over and the weapon is back in the
            // primary slot.
            s.Run("frame 0.1 23");
            Assert.False(MurasamaDimensionSlashUtility.IsSequenceActive);
            Assert.Equal(s.weapon, s.colonist.equipment.Primary);
        }

        [Fact]
        public void GizmosGiveTheReasonTheyAreDisabled()
        {
            var s = Start(0.3f);
            s.Run("draft");
            // Without slash mode, Scarlet Dash reports slash mode as its reason before any charge
            // check. At 0.3 charge in slash mode, the dash needs 40%, Counter 50%, and Dimension
            // Slash gives no percentage.
            Assert.Equal("Slash mode required.", Gizmo(s, "Scarlet Dash").disabledReason);
            s.Run("cast");
            Assert.Equal("Not enough charge (needs 40%).", Gizmo(s, "Scarlet Dash").disabledReason);
            Assert.Equal("Not enough charge (needs 50%).", Gizmo(s, "Counter").disabledReason);
            Assert.Equal("Not enough charge.", Gizmo(s, "Dimension Slash").disabledReason);
            GameComponent_MurasamaHUD.charge = 0f;
            // At zero charge Parry asks for at least 1%. While parrying, Dimension Slash is
            // blocked, but Parry itself stays enabled.
            Assert.Equal("Not enough charge (needs at least 1%).", Gizmo(s, "Parry").disabledReason);
            GameComponent_MurasamaHUD.charge = 1f;
            Click(s, "Parry");
            Assert.Equal("Cannot use while parrying.", Gizmo(s, "Dimension Slash").disabledReason);
            Assert.False(Gizmo(s, "Parry").disabled);
        }

        [Fact]
        public void TheEditorOpensInGodModeDrawsEachTabEditsTheCompTestsASlashAndPrintsTheValues()
        {
            var s = Start();
            s.Run("drop");
            s.Run("select weapon");
            // Outside god mode the selected, dropped weapon offers no Command gizmos. In god mode
            // its first gizmo opens Window_MurasamaEditor.
            Assert.Empty(s.weapon.GetGizmos().OfType<Command>());
            s.Run("god on");
            s.Run("click 0");
            Assert.Contains(Find.WindowStack.Windows, w => w is Window_MurasamaEditor);
            var tabs = new[] { ("Slash", "Slash Size"), ("Scab", "Scabbard Size"), ("Scab(D)", "Drafted - Offset X"), ("Idle", "Aim Angle"),
                ("AoE", "AoE Radius"), ("Charge", "Charge Per Hit"), ("Dimen", "Slash Count"), ("Dash", "Dash Range") };
            // Each tab is pressed and then given two frames to draw. The check looks for a Label
            // record starting with a field name from that tab.
            foreach (var (tab, label) in tabs)
            {
                s.Run($"press {tab}");
                s.Run("frame 0.0167 2");
                Assert.Contains(StandIn.Gui, g => g.StartsWith("Label " + label));
            }
            var comp = s.weapon.GetComp<CompMurasamaAnimator>();
            // Setting Dash Range through the slider writes 22 into the comp. The test slash starts
            // a slash, and the print button's output holds a dashRange element of 22.
            s.Run("slide Dash Range: =22");
            s.Run("frame");
            Assert.Equal(22f, comp.customDashRange);
            s.Run("press Trigger Test Slash");
            s.Run("frame");
            Assert.True(comp.IsSlashing);
            s.Run("press Print ALL Values to Log");
            Assert.Contains("<dashRange>22", s.Run("frame"));
        }

        [Fact]
        public void SavingAndLoadingKeepsTheCompsValues()
        {
            var s = Start();
            var comp = s.weapon.GetComp<CompMurasamaAnimator>();
            comp.customDashRange = 22f;
            comp.customMirrorDistortion = 0.02f;
            comp.customScabbardRots[2] = 45f;
            comp.customDashDurationTicks = 9;
            comp.customDrawScabbard = false;
            string file = System.IO.Path.GetTempFileName();
            s.Run($"save {file}");
            s.Run($"load {file}");
            var loaded = s.weapon.GetComp<CompMurasamaAnimator>();
            // NotSame shows loading built a new comp, so the equal values came through save and
            // load. This covers a float, an array element, an int and a false bool.
            Assert.NotSame(comp, loaded);
            Assert.Equal(22f, loaded.customDashRange);
            Assert.Equal(0.02f, loaded.customMirrorDistortion);
            Assert.Equal(45f, loaded.customScabbardRots[2]);
            Assert.Equal(9, loaded.customDashDurationTicks);
            Assert.False(loaded.customDrawScabbard);
        }
    }
}
