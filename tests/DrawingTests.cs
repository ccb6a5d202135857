using System.Linq;
using Example;
using Verse;
using Xunit;

namespace Murasama.Tests
{
    public class DrawingTests
    {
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
            Assert.DoesNotContain("Weapons/MurasamaHeld", Textures());
            s.weapon.GetComp<CompMurasamaAnimator>().customDrawScabbard = false;
            s.Run("frame");
            Assert.DoesNotContain(Textures(), t => t != null && t.StartsWith("Weapons/MurasamaHeld"));
        }
    }
}
