/*
 * Boots the world, expects the ready line with 13 cores up and no [FAIL] line, then checks that
 * butter_status answers with its banner.
 */
using Xunit;

namespace RenriVan.Tests
{
    public class BootTests
    {
        [Fact]
        public void EveryCoreBootsAndACommandAnswers()
        {
            World.Boot();
            string boot = World.Output();
            Assert.Contains("RenriVan ready — 13 core(s) up, 0 failed.", boot);
            Assert.DoesNotContain("[FAIL]", boot);

            int mark = World.Mark();
            StandInWorld.Command("butter_status");
            Assert.Contains("[AuroraProjectButter v", World.Output(mark));
        }
    }
}
