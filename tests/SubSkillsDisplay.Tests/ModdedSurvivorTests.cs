/*
 * Tests how extra skills of survivors from other plug-ins are found and assigned to a survivor.
 * Compiled sample methods in this assembly give Mono.Cecil real SetSkillOverride call sites to
 * read. The Overheat component and the ChargeState subclasses give the scanner a body component
 * field and entity state configuration to resolve skills from. The higher-level tests boot with
 * ExampleMod copied into the plug-ins folder, add survivors through Game, and read the Extra
 * Skills tab for a survivor chosen by its name token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using Host;
using Mono.Cecil;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace SubSkillsDisplay.Tests
{
    // Compiled override sites for the IL readers to find.
    public static class OverrideSamples
    {
        /// <summary>
        /// Each field is the skill loaded right before one override call; the site test names each
        /// site by the field it reads.
        /// </summary>
        public static SkillDef fromField;
        public static SkillDef fromGetSkill;
        public static SkillDef throughWrapper;
        public static SkillDef disagreeing;

        public static void FromField(SkillLocator locator) =>
            locator.secondary.SetSkillOverride(null, fromField, GenericSkill.SkillOverridePriority.Contextual);

        public static void FromGetSkill(SkillLocator locator) =>
            locator.GetSkill(SkillSlot.Utility).SetSkillOverride(null, fromGetSkill, GenericSkill.SkillOverridePriority.Contextual);

        private static void Wrapper(GenericSkill slot, SkillDef skill) =>
            slot.SetSkillOverride(null, skill, GenericSkill.SkillOverridePriority.Contextual);

        public static void ThroughWrapper(SkillLocator locator) => Wrapper(locator.special, throughWrapper);

        /// <summary>
        /// Both slots reach the same call, so no single slot can be named for this site.
        /// </summary>
        public static void Disagreeing(SkillLocator locator, bool which) =>
            (which ? locator.primary : locator.secondary).SetSkillOverride(null, disagreeing, GenericSkill.SkillOverridePriority.Contextual);
    }

    public class Overheat : MonoBehaviour
    {
        /// <summary>
        /// Set on a body in the scanner test, so the found site reports that body as well as the
        /// primary slot.
        /// </summary>
        public SkillDef overheated;

        public void Fire(SkillLocator locator) => locator.primary.SetSkillOverride(this, overheated, GenericSkill.SkillOverridePriority.Contextual);
    }

    /// <summary>
    /// Abstract, with two concrete subclasses each configured with its own charged skill, so the
    /// scanner must visit every concrete state to report both.
    /// </summary>
    public abstract class ChargeState : BaseState
    {
        public SkillDef charged;

        public void Apply(SkillLocator locator) => locator.utility.SetSkillOverride(this, charged, GenericSkill.SkillOverridePriority.Contextual);
    }

    public class ChargeLeft : ChargeState { }

    public class ChargeRight : ChargeState { }

    public class ModdedSurvivorTests
    {
        private static SurvivorDef Survivor(string token) =>
            SurvivorCatalog.orderedSurvivorDefs.Single(survivor => survivor.displayNameToken == token + "_BODY_NAME");

        private static List<string> Tab(Play play, CharacterSelectController select, string token)
        {
            play.Pick(select, Survivor(token));
            Screens.Button(select, "Extra Skills").onClick.Invoke();
            return Play.Lines(Play.ExtraPanel(select));
        }

        // The mod's own copy, as the loader loaded it from the plugins folder.
        private static Type ModType(Play play, string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Single(assembly => assembly.GetName().Name == "ExampleMod" && assembly.Location.StartsWith(play.folder)).GetType(name, true);

        // A survivor of its own pack whose one skill runs the given state.
        private static void AddSurvivor(string pack, string token, Type state)
        {
            GameObject body = Game.NewBody(token, token, Color.white);
            Game.AddSlot(body, SkillSlot.Primary, Game.NewSkill(token + "_PRIMARY", "Zap", "Zaps.", state));
            Game.AddPack(pack, new[] { Game.NewSurvivor(body) });
        }

        [Fact]
        public void AModdedSurvivorsExtrasAreListedUnderTheirSlotsUnlessTheSettingIsOffAndTheGamesOwnGetNone()
        {
            using (var play = new Play(withMod: true))
            {
                // COPYCAT sits in the base content pack yet runs a mod state; its tab must still
                // be greyed, since the game's own survivors get no extras.
                AddSurvivor("RoR2.BaseContent", "COPYCAT", ModType(play, "ExampleMod.States.Wrench"));
                CharacterSelectController select = Game.OpenCharacterSelect();
                Assert.Equal(new[]
                {
                    "Primary: texRivetGun -> texOverdrive",
                    "Secondary: texWrench -> texTorqueWrench",
                    "Utility: texWarp -> texPhaseStep",
                    "Special: texToolbox -> texRivetTurret",
                }, Tab(play, select, "TINKER"));
                play.Pick(select, Survivor("COPYCAT"));
                Assert.False(Screens.Button(select, "Extra Skills").GetComponent<CanvasGroup>().interactable);
            }

            // With ModdedSurvivors off, even Tinker, whose four lines were listed above, gets a
            // greyed tab.
            using (var play = new Play("[General]\nModdedSurvivors = false\n", withMod: true))
            {
                CharacterSelectController select = play.Pick(Game.OpenCharacterSelect(), Survivor("TINKER"));
                Assert.False(Screens.Button(select, "Extra Skills").GetComponent<CanvasGroup>().interactable);
            }
        }

        // A second survivor whose skill runs one of the mod's types, so both come from the mod's assembly;
        // Overdrive's state is in ExampleMod.States.
        [Theory]
        [InlineData(false, "ExampleMod.States.Warp", true)]
        [InlineData(true, "ExampleMod.Toolbox", true)]
        [InlineData(true, "ExampleMod.States.Warp", false)]
        public void ASkillOfOneAssemblyGoesToTheSurvivorOfItsTokenStemThenOfItsStateNamespaceAndATieToNone(bool tiedStems, string state, bool tinkerGetsIt)
        {
            using var play = new Play(withMod: true);
            // ROBOT runs a mod type, so both survivors come from the mod's assembly. In the first
            // row the differing token stems decide it. In the second, the tied stems leave it to
            // the state namespace, where ROBOT's ExampleMod differs from Overdrive's. In the
            // third, both share ExampleMod.States, so neither gets it.
            AddSurvivor("test.Second", "ROBOT", ModType(play, state));
            if (tiedStems)
            {
                // Giving ROBOT's body Tinker's name token makes the two token stems equal.
                Survivor("ROBOT").bodyPrefab.GetComponent<CharacterBody>().baseNameToken = "TINKER_BODY_NAME";
            }

            CharacterSelectController select = Game.OpenCharacterSelect();
            Assert.Equal(tinkerGetsIt, Tab(play, select, "TINKER").Contains("Primary: texRivetGun -> texOverdrive"));
            play.Pick(select, Survivor("ROBOT"));
            // Whatever the row, ROBOT never receives the skill.
            Assert.False(Screens.Button(select, "Extra Skills").GetComponent<CanvasGroup>().interactable);
        }

        [Fact]
        public void SitesNameTheirSlotByFieldByGetSkillOrThroughACallerAndNoneWhenProducersDisagree()
        {
            using var module = ModuleDefinition.ReadModule(typeof(OverrideSamples).Assembly.Location);
            // Keeps only sites in OverrideSamples, naming each by the static field its skill load
            // reads and the slot found for it, or none.
            var sites = SkillOverrideSites.Find(module).Where(site => site.method.DeclaringType.Name == nameof(OverrideSamples))
                .Select(site => $"{((FieldReference)site.load.Operand).Name}: {site.slot ?? "none"}");

            // Ordinal sorting fixes the order in which the expected array is written.
            Assert.Equal(new[] { "disagreeing: none", "fromField: Secondary", "fromGetSkill: Utility", "throughWrapper: Special" }, sites.OrderBy(site => site, StringComparer.Ordinal));
        }

        [Fact]
        public void TheScannerReadsStaticFieldsBodyComponentsAndEveryConcreteStateOfAnAbstractOne()
        {
            // Boots and initialises Log by hand, because the scanner is called directly here
            // without Play loading any plug-in.
            Game.Boot(Path.GetTempPath());
            Log.Init(new ManualLogSource("SubSkillsDisplay"));
            OverrideSamples.throughWrapper = Game.NewSkill("SCAN_WRAPPED", "Wrapped", "Wrapped.");
            GameObject body = Game.NewBody("SCAN", "Scan", Color.white);
            body.AddComponent<Overheat>().overheated = Game.NewSkill("SCAN_HOT", "Hot", "Hot.");
            EntityStateCatalog.Configure(typeof(ChargeLeft), nameof(ChargeState.charged), Game.NewSkill("SCAN_LEFT", "Left", "Left."));
            EntityStateCatalog.Configure(typeof(ChargeRight), nameof(ChargeState.charged), Game.NewSkill("SCAN_RIGHT", "Right", "Right."));

            // Only the body passed in is searched for components; site.body is set for component
            // sites, which gives the " on " suffix.
            var found = OverrideCallScanner.Scan(typeof(OverrideSamples).Assembly, new[] { body })
                .Select(site => $"{site.skill.skillName} {site.slot}{(site.body ? " on " + site.body.name : "")}").ToList();

            Assert.Contains("Wrapped Special", found);
            Assert.Contains("Hot Primary on ScanBody", found);
            Assert.Contains("Left Utility", found);
            Assert.Contains("Right Utility", found);
            Frame.Reset();
        }
    }
}
