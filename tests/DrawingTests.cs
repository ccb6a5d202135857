/*
 * Checks which textures and full-screen GUI colours the mod draws as a Session is stepped frame by
 * frame: the held scabbard sprite when idle or drafted, the idle, glowing and finishing weapon
 * sprites with the slash overlay, and the Dimension Slash lines, tint and flash. Each test begins
 * from JobTests.Start or Armed, so the mod's static state and the StandIn records start empty.
 * Commands run through Session.Run, and the textures drawn afterwards are read back through
 * Textures().
 */
using System.Linq;
using Example;
using Verse;
using Xunit;

namespace Murasama.Tests
{
    public class DrawingTests
    {
        /// <summary>
        /// Maps every recorded draw to its material's main texture name, giving null where the
        /// material or texture is missing, which is why the StartsWith check below guards against
        /// null.
        /// </summary>
        static string[] Textures() => StandIn.Draws.Select(d => d.material?.mainTexture?.name).ToArray();

        [Fact]
        public void PawnDrawingDrawsTheScabbardWithTheDraftedSpriteWhenDrafted()
        {
            var s = JobTests.Start();
            s.Run("frame");
            Assert.Contains("Weapons/MurasamaHeld", Textures());
            s.Run("draft");
            s.Run("frame");
            Assert.Contains("Weapons/MurasamaHeld2", Textures());
            // Contains on an array compares whole strings, so MurasamaHeld2 does not satisfy this
            // check; only the undrafted sprite is ruled out.
            Assert.DoesNotContain("Weapons/MurasamaHeld", Textures());
            s.weapon.GetComp<CompMurasamaAnimator>().customDrawScabbard = false;
            s.Run("frame");
            // The prefix test rules out both scabbard sprites at once once customDrawScabbard is
            // false.
            Assert.DoesNotContain(Textures(), t => t != null && t.StartsWith("Weapons/MurasamaHeld"));
        }

        [Fact]
        public void TheWeaponIsDrawnIdleAimedWithTheSlashOverlayAndAsFinishFramesWhileCountering()
        {
            var s = JobTests.Start(0.6f);
            s.Run("frame");
            Assert.Contains("Weapons/Murasama", Textures());
            s.Run("cast");
            s.Run("draft");
            s.Run("attack 0");
            s.Run("frame");
            Assert.Contains("Weapons/MurasamaGlow", Textures());
            Assert.Contains("Weapons/MuraBreakerSlash", Textures());
            // The Counterattack gizmo is only clicked after the attack, so the finish frames seen
            // next come from the counter.
            JobTests.Click(s, "Counterattack");
            s.Run("frame");
            Assert.Contains("Weapons/MurasamaFinish", Textures());
            Assert.DoesNotContain("Weapons/Murasama", Textures());
        }

        [Fact]
        public void TheDimensionSlashDrawsItsLinesOnTheMapAndTintsAndFlashesTheScreen()
        {
            var s = JobTests.Armed(1f);
            JobTests.Click(s, "Dimension Slash");
            var seen = new System.Collections.Generic.List<string>();
            for (int i = 0; i < 47; i++)
            {
                s.Run("frame 0.1");
                seen.AddRange(Textures());
                // Only GUI records for the full 1920x1080 rect are kept, reduced to the colour
                // text after "RGBA" and tagged "screen", so tint and flash can be found among the
                // texture names.
                seen.AddRange(StandIn.Gui.Where(g => g.Contains("(0, 0, 1920, 1080)")).Select(g => "screen " + g.Split("RGBA")[1]));
            }
            Assert.Contains("Effects/Line", seen);
            Assert.Contains("Weapons/MurasamaFinish", seen);
            Assert.Contains(seen, x => x.StartsWith("screen (0.35, 0.55, 0.85"));
            Assert.Contains("screen (1.00, 0.90, 0.90, 0.70)", seen);
            // Twenty more 0.1 s frames after the 47 collected ones; the lines are gone and the
            // idle sprite is back.
            s.Run("frame 0.1 20");
            Assert.DoesNotContain("Effects/Line", Textures());
            Assert.Contains("Weapons/Murasama", Textures());
        }
    }
}
