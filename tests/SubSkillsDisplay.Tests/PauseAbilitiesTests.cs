/*
 * Covers the Abilities button added to the pause screen. Open clicks it and returns the submenu
 * the controller then holds, or null when nothing opened. Lines are read from that panel's
 * SkillLines child. The tests check that the button only shows during a run and that the panel
 * replaces the pause panel and lists the passive and each slot's chain. They also check that Back
 * and the cancel input close it, that a master without a body uses the profile's loadout, and that
 * a missing character select prefab is logged while the pause panel stays up.
 */
using System.Linq;
using Host;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace SubSkillsDisplay.Tests
{
    public class PauseAbilitiesTests
    {
        private static Transform Open(PauseScreenController pause)
        {
            Screens.Button(pause, "Abilities").onClick.Invoke();
            // Unity's bool conversion treats a missing or destroyed submenu as false, so this
            // gives null after a failed open.
            return pause.submenuObject ? pause.submenuObject.transform : null;
        }

        private static string[] Lines(Transform panel) => Play.Lines(panel.Find("SkillLines")).ToArray();

        [Fact]
        public void InARunThePanelShowsThePassiveAndEachSlotsChainAndBackClosesIt()
        {
            using var play = new Play();
            PauseScreenController pause = Game.OpenPauseScreen();
            // Before any run the button exists but is hidden.
            Assert.False(Screens.Button(pause, "Abilities").gameObject.activeSelf);
            Object.Destroy(pause.gameObject);

            Game.StartRun(play.user, ExampleContent.marksman, spawnBody: true);
            pause = Game.OpenPauseScreen();
            Assert.True(Screens.Button(pause, "Abilities").gameObject.activeSelf);
            Transform panel = Open(pause);
            Assert.Equal(pause.rootPanel, panel.parent);
            Assert.False(pause.pausePanel.activeSelf);
            Assert.Equal("Marksman", Screens.Label(panel.GetChild(0)));
            Assert.Equal(new[]
            {
                "Passive: texSteadyAim",
                "Primary: texRifle -> texHeavyShot texReload",
                "Secondary: texHeavyScope",
                "Utility: texDash",
                "Special: texMine",
            }, Lines(panel));

            Screens.Button(panel, "Back").onClick.Invoke();
            // Back's close is checked after a frame, while UICancel below is checked at once.
            Frame.Run();
            Assert.False(pause.submenuObject);
            Assert.True(pause.pausePanel.activeSelf);

            Open(pause);
            HGGamepadInputEvent.Send("UICancel");
            Assert.False(pause.submenuObject);
        }

        [Fact]
        public void AMasterWithNoBodyReadsTheProfilesLoadoutAndOpeningTwiceLeavesOnePanel()
        {
            using var play = new Play();
            // Sets Commander's skill index 4 to variant 1 on the profile; with no body spawned,
            // the panel reads this loadout, and the primary chain then holds only
            // texShockingBeacon.
            play.user.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex(ExampleContent.commander.bodyPrefab), 4, 1);
            Game.StartRun(play.user, ExampleContent.commander, spawnBody: false);
            PauseScreenController pause = Game.OpenPauseScreen();
            Open(pause);
            Transform panel = Open(pause);

            // Opening twice must still leave a single child of that name under rootPanel.
            Assert.Single(pause.rootPanel.Cast<Transform>(), child => child.name == "SubSkillsDisplayAbilitiesPanel");
            Assert.Equal(new[]
            {
                "Primary: texShotgun -> texShockingBeacon",
                "Secondary: texTaser -> texResupplyBeacon",
                "Utility: texOrbitalStrike",
                "Special: texSupplyBeacon",
            }, Lines(panel));
        }

        [Fact]
        public void WithNoCharacterSelectPrefabTheFailureIsLoggedAndNothingOpens()
        {
            using var play = new Play();
            // Registering null at the address makes the load fail with the message asserted below.
            Addressables.Register(Game.CharacterSelectAddress, null);
            Game.StartRun(play.user, ExampleContent.brawler, spawnBody: true);
            PauseScreenController pause = Game.OpenPauseScreen();

            Assert.Null(Open(pause));
            Assert.True(pause.pausePanel.activeSelf);
            Assert.Contains($"[Error:SubSkillsDisplay] Could not load {Game.CharacterSelectAddress} (Failed): Nothing of type GameObject is registered", play.Log);
        }
    }
}
