using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace SubSkillsDisplay.Tests
{
    // The catalogue of extra skills: each source, then the filters, over bodies built in the stand-in.
    public class CatalogueTests : IDisposable
    {
        /// <summary>
        /// Two separate fire states, so Configure can give queueReload to one shot only. The scope
        /// test keys its Heavy Shot and Light Shot on them.
        /// </summary>
        public sealed class FireQueued : EntityStates.Railgunner.Weapon.BaseFireSnipe { }

        public sealed class FirePlain : EntityStates.Railgunner.Weapon.BaseFireSnipe { }

        /// <summary>
        /// Holds all console output from the constructor on. The last test looks for its warning
        /// here.
        /// </summary>
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// Each instance, and so each test, gets its own profile, and Choose and GrantUnlockable
        /// change only that profile.
        /// </summary>
        private readonly UserProfile profile = new UserProfile();

        public CatalogueTests()
        {
            Game.Boot(Path.GetTempPath());
            Console.SetOut(log);
            Log.Init(new ManualLogSource("SubSkillsDisplay"));
            ExtraSkillCatalog.includeModdedSurvivors = false;
            // The state rules keep what they resolved for the process; each test configures its own.
            foreach (object rule in (Array)typeof(ExtraSkillCatalog).GetField("stateRules", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
            {
                // Clears each rule's private extras field, so this test's Configure calls are read
                // afresh instead of a previous test's results. If either private field is renamed,
                // GetField returns null and every test fails here.
                rule.GetType().GetField("extras", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(rule, null);
            }
        }

        public void Dispose()
        {
            Console.SetOut(console);
            // Destroys every live object and drops their coroutines, so no body built in one test
            // is still there in the next.
            Frame.Reset();
        }

        /// <summary>
        /// The token comes from the title, so "Alt Beacon" gives TEST_ALT_BEACON. The expected
        /// lines spell skill names without spaces, so "Wraith Form" appears as WraithForm.
        /// </summary>
        private static SkillDef Skill(string title, Type state = null, params string[] keywords) =>
            Game.NewSkill("TEST_" + title.ToUpperInvariant().Replace(" ", "_"), title, title + " does its thing.", state, keywords);

        private GameObject Body(string title) => Game.NewBody("TEST_" + title.ToUpperInvariant(), title, Color.white);

        /// <summary>
        /// A hidden SkillSlot.None slot whose title token is the line key when it is listed as its
        /// own row, as FLARE_ROW and ROW are.
        /// </summary>
        private static GenericSkill Hidden(GameObject body, string title, params SkillDef[] variants)
        {
            GenericSkill slot = Game.AddSlot(body, SkillSlot.None, variants);
            slot.hideInCharacterSelect = true;
            slot.loadoutTitleToken = title;
            return slot;
        }

        /// <summary>
        /// The variant is an index into the slot's family, and the slot index is its place among
        /// the body's GenericSkill components. The body is looked up in BodyCatalog, which is why
        /// the Commander test registers its pack before calling this.
        /// </summary>
        private void Choose(GameObject body, GenericSkill slot, uint variant) =>
            profile.loadout.bodyLoadoutManager.SetSkillVariant(BodyCatalog.FindBodyIndex(body), Array.IndexOf(body.GetComponents<GenericSkill>(), slot), variant);

        // Each extra as "line: skill from source", with " replacing" and " described by" where they apply.
        private List<string> Extras(GameObject body, bool includeOtherLoadouts)
        {
            // Registers the body only when it isn't already registered, so a test that added its
            // own pack is not registered twice.
            if (BodyCatalog.FindBodyIndex(body) == BodyIndex.None)
            {
                Game.AddPack("RoR2.BaseContent", new[] { Game.NewSurvivor(body) });
            }

            Loadout loadout = Loadout.RequestInstance();
            profile.CopyLoadout(loadout);
            // The profile is copied into a pooled Loadout, which goes back right after For. The
            // formatting below reads only the returned extras.
            List<ExtraSkill> extras = ExtraSkillCatalog.For(SurvivorLoadout.FromLoadout(BodyCatalog.FindBodyIndex(body), loadout, profile), includeOtherLoadouts);
            Loadout.ReturnInstance(loadout);
            // For example, "Primary: Cleaver from Yes Chef replacing Cleaver". The " described by"
            // part appears only when the extra's description token differs from the skill's own.
            return extras.Select(extra => $"{extra.LineKey}: {extra.skill.skillName} from {Language.GetString(extra.sourceToken)}"
                + (extra.replaces ? " replacing " + extra.replaces.skillName : "")
                + (extra.descriptionToken != extra.skill.skillDescriptionToken ? " described by " + extra.descriptionToken : "")).ToList();
        }

        [Fact]
        public void HiddenRowsGoUnderTheirTitleAndSupplyDropsUnderPrimaryAndSecondaryCreditedToTheSelectedPrep()
        {
            GameObject body = Body("Commander");
            Game.AddSlot(body, SkillSlot.Primary, Skill("Shotgun"));
            var supplies = body.AddComponent<CaptainSupplyDropController>();
            supplies.prepSupplyDropSkill = Game.AddSlot(body, SkillSlot.Special, Skill("Beacon"), Skill("Alt Beacon"));
            supplies.supplyDrop1Skill = Hidden(body, "SUPPLY_1", Skill("Heal"));
            supplies.supplyDrop2Skill = Hidden(body, "SUPPLY_2", Skill("Ammo"));
            Hidden(body, "FLARE_ROW", Skill("Flare"));
            Game.AddPack("RoR2.BaseContent", new[] { Game.NewSurvivor(body) });
            // Variant 1 is Alt Beacon, so both supply drops are credited to it and not to Beacon.
            Choose(body, supplies.prepSupplyDropSkill, 1);

            // The supply drops go under Primary and Secondary instead of their SUPPLY rows. The
            // plain hidden row keeps its own title and names no source.
            Assert.Equal(new[] { "Primary: Heal from Alt Beacon", "Secondary: Ammo from Alt Beacon", "FLARE_ROW: Flare from " }, Extras(body, true));
        }

        [Fact]
        public void AcolyteFormsSwapOverridesAndProjectileOverridesAreListed()
        {
            GameObject body = Body("Acolyte");
            GenericSkill primary = Game.AddSlot(body, SkillSlot.Primary, Skill("Bolt"));
            GenericSkill secondary = Game.AddSlot(body, SkillSlot.Secondary, Skill("Scythe"));
            Game.AddSlot(body, SkillSlot.Special, Skill("Swap", typeof(EntityStates.Acolyte.EnterBodySwap)));
            body.AddComponent<AcolyteFormController>().transformSkillSlot = Hidden(body, "ACOLYTE_FORM", Skill("Wraith Form"));
            var swap = body.AddComponent<AcolyteBodySwapController>();
            swap.baseNameToken = "ACOLYTE_SWAP";
            swap.primarySkillOverride = Skill("Reap");
            swap.reaperProjectileSkillOverrides = new[] { new AcolyteBodySwapController.ProjectileSkillOverride { skill = secondary, skillOverride = Skill("Reaper Scythe") } };
            swap.acolyteProjectileSkillOverrides = new[] { new AcolyteBodySwapController.ProjectileSkillOverride { skill = primary, skillOverride = Skill("Blessed Bolt") } };

            // Order matters here: the form first, then the swap's primary, the reaper overrides,
            // and last the acolyte overrides. The acolyte overrides are credited to the skill they
            // override. The ACOLYTE_FORM slot gets no row of its own and goes under Special.
            Assert.Equal(new[]
            {
                "Special: WraithForm from ACOLYTE_FORM",
                "Primary: Reap from ACOLYTE_SWAP",
                "Secondary: ReaperScythe from ACOLYTE_SWAP",
                "Primary: BlessedBolt from Bolt",
            }, Extras(body, true));
        }

        [Fact]
        public void ChefBoostsReplaceTheVariantOfTheirNameAndABoostOfNoVariantIsDropped()
        {
            GameObject body = Body("Chef");
            Game.AddSlot(body, SkillSlot.Primary, Skill("Cleaver"));
            Game.AddSlot(body, SkillSlot.Special, Skill("Yes Chef", typeof(EntityStates.Chef.YesChef)));
            var chef = body.AddComponent<ChefController>();
            chef.primarySkillOverrideDef = Skill("Boosted Cleaver");
            // Renamed to match the primary variant, so the boost replaces Cleaver. Boosted Dice
            // matches no variant and is dropped.
            chef.primarySkillOverrideDef.skillName = "Cleaver";
            chef.secondarySkillOverrideDef = Skill("Boosted Dice");

            Assert.Equal(new[] { "Primary: Cleaver from Yes Chef replacing Cleaver" }, Extras(body, true));
        }

        [Fact]
        public void VoidCorruptionIsCreditedToTheMeterAndTakesTheTravelKeywordAsItsDescription()
        {
            GameObject body = Body("Fiend");
            SkillDef beam = Skill("Beam", null, "KEYWORD_CORRUPTION", "FIEND_TRAVEL");
            Game.AddSlot(body, SkillSlot.Primary, beam);
            Game.AddSlot(body, SkillSlot.None, Skill("Meter"));
            body.AddComponent<VoidSurvivorController>();
            SkillDef corrupted = Skill("Corrupted Beam");
            // It shares the beam's description, yet the expected line is described by
            // FIEND_TRAVEL, the keyword after KEYWORD_CORRUPTION on the beam.
            corrupted.skillDescriptionToken = beam.skillDescriptionToken;
            // The corrupted beam comes from this state field and is credited to the Meter slot,
            // whose own skill is not listed.
            EntityStateCatalog.Configure(typeof(EntityStates.VoidSurvivor.CorruptMode.CorruptMode), "primaryOverrideSkillDef", corrupted);

            Assert.Equal(new[] { "Primary: CorruptedBeam from Meter described by FIEND_TRAVEL" }, Extras(body, false));
        }

        [Fact]
        public void ANamedTransformationReplacesTheSkillItTransforms()
        {
            GameObject body = Body("Enforcer");
            SkillDef grenade = Skill("Gas Grenade", typeof(EntityStates.Enforcer.FireTearGasGrenade));
            Game.AddSlot(body, SkillSlot.Secondary, grenade);
            var controller = body.AddComponent<SkillTransformationController>();
            controller.customName = "TearGas";
            controller.transformationSkillDefs = new[] { new SkillTransformationController.SkillDefRelationship { skillDef = grenade, overrideSkillDef = Skill("Gas Cloud") } };

            Assert.Equal(new[] { "Secondary: GasCloud from Gas Grenade replacing GasGrenade" }, Extras(body, true));
        }

        [Fact]
        public void AScopeShotThatQueuesAReloadBringsTheReloadAndOneThatDoesNotBringsOnlyItself()
        {
            GameObject body = Body("Railgunner");
            Game.AddSlot(body, SkillSlot.Secondary, Skill("Heavy Scope", typeof(EntityStates.Railgunner.Scope.WindUpScopeHeavy)),
                Skill("Light Scope", typeof(EntityStates.Railgunner.Scope.WindUpScopeLight)));
            EntityStateCatalog.Configure(typeof(EntityStates.Railgunner.Scope.ActiveScopeHeavy), "primaryOverride", Skill("Heavy Shot", typeof(FireQueued)));
            EntityStateCatalog.Configure(typeof(EntityStates.Railgunner.Scope.ActiveScopeLight), "primaryOverride", Skill("Light Shot", typeof(FirePlain)));
            // Only the shot whose state has queueReload brings Reloading's override, so Reload
            // follows Heavy Shot and nothing follows Light Shot.
            EntityStateCatalog.Configure(typeof(FireQueued), "queueReload", true);
            EntityStateCatalog.Configure(typeof(EntityStates.Railgunner.Reload.Reloading), "primaryOverride", Skill("Reload"));

            Assert.Equal(new[] { "Primary: HeavyShot from Heavy Scope", "Primary: Reload from Heavy Scope", "Primary: LightShot from Light Scope" }, Extras(body, true));
        }

        [Fact]
        public void FiltersDropLockedChoicesOtherChoicesUnlessAskedRepeatsOfChoicesAndRepeatedEntries()
        {
            GameObject body = Body("Tester");
            SkillDef rifle = Skill("Rifle");
            SkillDef smoke = Skill("Smoke");
            Game.AddSlot(body, SkillSlot.Primary, rifle);
            // ROW's variants are, in order, Smoke, Flare, Rifle and Spark. Rifle is also the
            // Primary choice, and the second ROW repeats Smoke.
            GenericSkill row = Hidden(body, "ROW", smoke, Skill("Flare"), rifle, Skill("Spark"));
            Hidden(body, "ROW", smoke);
            var unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            row.skillFamily.variants[1].unlockableDef = unlockable;

            // Without other loadouts, only ROW's chosen variant shows. With them, Flare is left
            // out while it is locked, Rifle as a repeat of a choice, and the second Smoke as a
            // repeated entry. Granting the unlockable brings Flare back.
            Assert.Equal(new[] { "ROW: Smoke from " }, Extras(body, false));
            Assert.Equal(new[] { "ROW: Smoke from ", "ROW: Spark from " }, Extras(body, true));
            profile.GrantUnlockable(unlockable);
            Assert.Equal(new[] { "ROW: Smoke from ", "ROW: Flare from ", "ROW: Spark from " }, Extras(body, true));
        }

        [Fact]
        public void ASourceThatThrowsIsLoggedAsAWarningAndTheOthersAreStillListed()
        {
            GameObject body = Body("Broken");
            Hidden(body, "ROW", Skill("Smoke"));
            // Null overrides make the Acolyte forms source throw ArgumentNullException inside For,
            // and the hidden row must still come through.
            body.AddComponent<AcolyteBodySwapController>().reaperProjectileSkillOverrides = null;

            Assert.Equal(new[] { "ROW: Smoke from " }, Extras(body, true));
            Assert.Contains("[Warning:SubSkillsDisplay] Could not read the extra skills from Acolyte forms: System.ArgumentNullException", log.ToString());
        }
    }
}
