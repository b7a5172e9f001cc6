/*
 * Checks that starting the plugin writes its settings file with the General and Debug defaults and
 * logs a ready line.
 */
using System.IO;
using Xunit;

namespace SubSkillsDisplay.Tests
{
    public class StartTests
    {
        [Fact]
        public void AwakeWritesTheSettingsWithTheirDefaultsAndLogsReady()
        {
            // The using declaration disposes Play when the test ends.
            using var play = new Play();
            string config = File.ReadAllText(play.ConfigFile);
            Assert.Contains("[General]", config);
            Assert.Contains("ModdedSurvivors = true", config);
            Assert.Contains("[Debug]", config);
            Assert.Contains("LogExtraSkills = false", config);
            Assert.Contains("LogCharacterSelectHierarchy = false", config);
            // The match is exact, including the level, source prefix and version.
            Assert.Contains("[Info:SubSkillsDisplay] SubSkillsDisplay 1.4.0 ready.", play.Log);
        }
    }
}
