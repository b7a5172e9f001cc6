/*
 * Checks the two debug settings read from the plug-in's config. Each test boots a Play with a
 * config text, opens character select screens through Game and counts how often a log heading
 * appears in the captured log. The extra-skills dump must wait until a local user exists and then
 * appear once. The hierarchy dump must appear once, after about two real seconds of frames, and
 * only for a screen still alive. With neither setting on, neither heading appears.
 */
using System.Text.RegularExpressions;
using RoR2;
using RoR2.UI;
using Xunit;

namespace SubSkillsDisplay.Tests
{
    public class DebugSettingTests
    {
        private const string ExtraSkillsLog = "Extra skills per unlocked survivor (all unlocked loadouts):";
        private const string HierarchyLog = "Character select hierarchy:";

        /// <summary>
        /// Escapes the heading so its colon and parentheses match literally; counting matches
        /// rather than testing containment is what catches a second dump.
        /// </summary>
        private static int Count(Play play, string text) => Regex.Matches(play.Log, Regex.Escape(text)).Count;

        [Fact]
        public void LogExtraSkillsWaitsForAProfileThenLogsOnce()
        {
            // withUser false leaves play.user null, so the first screen opens with no profile to
            // read and must log nothing.
            using var play = new Play("[Debug]\nLogExtraSkills = true\n", withUser: false);
            UnityEngine.Object.Destroy(Game.OpenCharacterSelect().gameObject);
            Assert.Equal(0, Count(play, ExtraSkillsLog));

            play.user = Game.AddLocalUser();
            UnityEngine.Object.Destroy(Game.OpenCharacterSelect().gameObject);
            // A third screen after the second checks that the dump does not repeat once it has
            // run.
            Game.OpenCharacterSelect();
            Assert.Equal(1, Count(play, ExtraSkillsLog));
            Assert.Contains(ExtraSkillsLog + "\n  Marksman: Primary: Heavy Shot [HeavyShot] (Heavy Scope), Primary: Reload [Reload] (Heavy Scope)\n  Commander: ", play.Log);
        }

        [Fact]
        public void TheHierarchyIsLoggedOnceTwoRealSecondsAfterOpeningAndNotForAControllerDestroyedBefore()
        {
            using var play = new Play("[Debug]\nLogCharacterSelectHierarchy = true\n");
            UnityEngine.Object.Destroy(Game.OpenCharacterSelect().gameObject);
            // 2.2 seconds passes the two-second mark, so a dump scheduled for the destroyed screen
            // would already show here.
            Play.RunFor(2.2);
            Assert.Equal(0, Count(play, HierarchyLog));

            Game.OpenCharacterSelect();
            Game.OpenCharacterSelect();
            // Two screens are opened yet one heading is expected; 1.5 and then 0.7 seconds bracket
            // the two-second delay from both sides.
            Play.RunFor(1.5);
            Assert.Equal(0, Count(play, HierarchyLog));
            Play.RunFor(0.7);
            Assert.Equal(1, Count(play, HierarchyLog));
            Assert.Contains("\n    - ExtraSkillPanel (inactive)  rect=480x640\n      - Intro", play.Log);
        }

        [Fact]
        public void NeitherIsLoggedWithItsSettingOff()
        {
            using var play = new Play();
            Game.OpenCharacterSelect();
            Play.RunFor(2.2);
            Assert.Equal(0, Count(play, ExtraSkillsLog));
            Assert.Equal(0, Count(play, HierarchyLog));
        }
    }
}
