/*
 * Registers three survivors and their skills in the game; Game.Boot must run first, since it
 * creates Language.english and clears every catalog filled here. The Marksman's heavy scope state
 * puts a heavy shot over the primary. That shot queues a reload, and the reload state puts a
 * reload skill over the primary. The Commander's supply drop controller points at two extra slots
 * of no kind, both hidden in character select, and the Brawler gets only a primary and a utility.
 * Everything ends up in one content pack.
 */
using EntityStates;
using EntityStates.Railgunner.Reload;
using EntityStates.Railgunner.Scope;
using EntityStates.Railgunner.Weapon;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace Host
{
    // The game's own survivors in this example: one whose scope swaps in a shot that queues a reload, one
    // with hidden supply drop rows, and one with nothing extra.
    public static class ExampleContent
    {
        /// <summary>
        /// An empty subclass gives the heavy shot an activation state type of its own, which
        /// Register then configures with queueReload set.
        /// </summary>
        public sealed class FireHeavySnipe : BaseFireSnipe { }

        /// <summary>
        /// These are set by Register and are null before it runs; Program selects and plays these
        /// survivors by reference.
        /// </summary>
        public static SurvivorDef marksman;
        public static SurvivorDef commander;
        public static SurvivorDef brawler;

        public static void Register()
        {
            // This is keyword text for the heavy shot, which lists KEYWORD_PIERCE among its
            // keyword tokens.
            Language.english.SetStringByToken("KEYWORD_PIERCE", "<style=cKeywordName>Pierce</style><style=cSub>Passes through every enemy in a line.</style>");

            GameObject marksmanBody = Game.NewBody("MARKSMAN", "Marksman", new Color(0.4f, 0.7f, 1f));
            Language.english.SetStringByToken("MARKSMAN_PASSIVE_NAME", "Steady Aim");
            Language.english.SetStringByToken("MARKSMAN_PASSIVE_DESCRIPTION", "<style=cSub>Standing still sharpens every shot.</style>");
            marksmanBody.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true, skillNameToken = "MARKSMAN_PASSIVE_NAME", skillDescriptionToken = "MARKSMAN_PASSIVE_DESCRIPTION",
                icon = new Sprite { name = "texSteadyAim" },
            };
            Game.AddSlot(marksmanBody, SkillSlot.Primary, Game.NewSkill("MARKSMAN_PRIMARY_RIFLE", "Rifle", "Fire for <style=cIsDamage>100% damage</style>."));
            Game.AddSlot(marksmanBody, SkillSlot.Secondary, Game.NewSkill("MARKSMAN_SECONDARY_SCOPE", "Heavy Scope", "Aim down the scope.", typeof(WindUpScopeHeavy)));
            Game.AddSlot(marksmanBody, SkillSlot.Utility, Game.NewSkill("MARKSMAN_UTILITY_DASH", "Dash", "Dash ahead."));
            Game.AddSlot(marksmanBody, SkillSlot.Special, Game.NewSkill("MARKSMAN_SPECIAL_MINE", "Mine", "Drop a mine."));
            // The heavy shot and the reload go into no slot. They reach the body only through the
            // state fields configured below, and they reach the content pack only as the extra
            // skills passed to AddPack.
            SkillDef shot = Game.NewSkill("MARKSMAN_PRIMARY_SNIPE", "Heavy Shot", "Fire a <style=cIsDamage>Piercing</style> round for <style=cIsDamage>1000% damage</style>.",
                typeof(FireHeavySnipe), "KEYWORD_PIERCE");
            SkillDef reload = Game.NewSkill("MARKSMAN_PRIMARY_RELOAD", "Reload", "Reload the rifle.");
            // Each call stores a value for one field of one state type, and EntityState's
            // constructor applies what was stored. So each new ActiveScopeHeavy gets shot as its
            // primary override, each FireHeavySnipe queues a reload, and each Reloading gets
            // reload.
            EntityStateCatalog.Configure(typeof(ActiveScopeHeavy), nameof(BaseActive.primaryOverride), shot);
            EntityStateCatalog.Configure(typeof(FireHeavySnipe), nameof(BaseFireSnipe.queueReload), true);
            EntityStateCatalog.Configure(typeof(Reloading), nameof(Reloading.primaryOverride), reload);

            GameObject commanderBody = Game.NewBody("COMMANDER", "Commander", new Color(0.8f, 0.5f, 0.3f));
            Game.AddSlot(commanderBody, SkillSlot.Primary, Game.NewSkill("COMMANDER_PRIMARY_SHOTGUN", "Shotgun", "Fire a spread of pellets."));
            Game.AddSlot(commanderBody, SkillSlot.Secondary, Game.NewSkill("COMMANDER_SECONDARY_TASER", "Taser", "Stun an enemy."));
            Game.AddSlot(commanderBody, SkillSlot.Utility, Game.NewSkill("COMMANDER_UTILITY_STRIKE", "Orbital Strike", "Call a strike from orbit."));
            var supplies = commanderBody.AddComponent<CaptainSupplyDropController>();
            supplies.prepSupplyDropSkill = Game.AddSlot(commanderBody, SkillSlot.Special, Game.NewSkill("COMMANDER_SPECIAL_BEACON", "Supply Beacon", "Call down two supply drops."));
            // SkillSlot.None matches no case in AddSlot, so these slots sit on the body without
            // being the locator's primary, secondary, utility or special. The first one has two
            // variants, and the healing one comes first, so it is the default.
            supplies.supplyDrop1Skill = Game.AddSlot(commanderBody, SkillSlot.None,
                Game.NewSkill("COMMANDER_SUPPLY_HEAL", "Healing Beacon", "Heal nearby allies."), Game.NewSkill("COMMANDER_SUPPLY_SHOCK", "Shocking Beacon", "Shock nearby enemies."));
            supplies.supplyDrop2Skill = Game.AddSlot(commanderBody, SkillSlot.None, Game.NewSkill("COMMANDER_SUPPLY_AMMO", "Resupply Beacon", "Restore skill charges."));
            supplies.supplyDrop1Skill.hideInCharacterSelect = supplies.supplyDrop2Skill.hideInCharacterSelect = true;

            // This body has no secondary or special slot, so those fields of the Brawler's locator
            // stay unset.
            GameObject brawlerBody = Game.NewBody("BRAWLER", "Brawler", new Color(0.9f, 0.3f, 0.3f));
            Game.AddSlot(brawlerBody, SkillSlot.Primary, Game.NewSkill("BRAWLER_PRIMARY_PUNCH", "Punch", "Punch for <style=cIsDamage>200% damage</style>."));
            Game.AddSlot(brawlerBody, SkillSlot.Utility, Game.NewSkill("BRAWLER_UTILITY_ROLL", "Roll", "Roll ahead."));

            // Survivors are made only after each body has all its slots. NewSurvivor takes the
            // name from the body, so MarksmanBody gives Marksman.
            marksman = Game.NewSurvivor(marksmanBody);
            commander = Game.NewSurvivor(commanderBody);
            brawler = Game.NewSurvivor(brawlerBody);
            // The pack collects every slot family of the three bodies and every variant in them,
            // then adds shot and reload and drops duplicates. That gives 15 skills: 4 + 7 + 2 from
            // slots, plus those two.
            Game.AddPack("RoR2.BaseContent", new[] { marksman, commander, brawler }, shot, reload);
        }
    }
}
