using System;
using System.Collections.Generic;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ExampleMod
{
    /// <summary>
    /// A second plug-in for the example host, as another mod would be: it adds one survivor, the Tinker,
    /// in a content pack of its own, whose skills turn into others the ways mods do it.
    /// </summary>
    [BepInPlugin("example.Tinker", "Tinker", "1.0.0")]
    public class TinkerPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            TinkerSkills.Create();
            GameObject body = Game.NewBody("TINKER", "Tinker", new Color(0.9f, 0.6f, 0.2f));
            Game.AddSlot(body, SkillSlot.Primary, TinkerSkills.rivet);
            Game.AddSlot(body, SkillSlot.Secondary, TinkerSkills.wrench);
            Game.AddSlot(body, SkillSlot.Utility, TinkerSkills.warp);
            Game.AddSlot(body, SkillSlot.Special, TinkerSkills.toolbox);
            body.AddComponent<Toolbox>().attachments = new List<Attachment> { new Attachment { specialSkill = TinkerSkills.turret } };

            // The wrench's state is configured to hold the skill it upgrades the secondary into.
            EntityStateCatalog.Configure(typeof(States.Wrench), nameof(States.Wrench.secondaryUpgrade), TinkerSkills.torque);
            Game.AddPack("example.Tinker", new[] { Game.NewSurvivor(body) },
                TinkerSkills.overdrive, TinkerSkills.torque, TinkerSkills.phase, TinkerSkills.turret);
        }
    }

    public static class TinkerSkills
    {
        public static SkillDef rivet;
        public static SkillDef wrench;
        public static SkillDef warp;
        public static SkillDef toolbox;
        public static SkillDef overdrive;
        public static SkillDef torque;
        public static SkillDef phase;
        public static SkillDef turret;

        internal static void Create()
        {
            rivet = Game.NewSkill("TINKER_PRIMARY_RIVET", "Rivet Gun", "Fire a rivet for <style=cIsDamage>120% damage</style>.", typeof(States.Overclock));
            wrench = Game.NewSkill("TINKER_SECONDARY_WRENCH", "Wrench", "Swing for <style=cIsDamage>300% damage</style>.", typeof(States.Wrench));
            warp = Game.NewSkill("TINKER_UTILITY_WARP", "Warp", "Step a short way ahead.", typeof(States.Warp));
            toolbox = Game.NewSkill("TINKER_SPECIAL_TOOLBOX", "Toolbox", "Open the toolbox.");
            overdrive = Game.NewSkill("TINKER_PRIMARY_OVERDRIVE", "Overdrive", "Fire rivets twice as fast.", typeof(States.Overclock));
            torque = Game.NewSkill("TINKER_SECONDARY_TORQUE", "Torque Wrench", "Swing for <style=cIsDamage>500% damage</style>.");
            phase = Game.NewSkill("TINKER_UTILITY_PHASE", "Phase Step", "Pass through enemies.");
            turret = Game.NewSkill("TINKER_SPECIAL_TURRET", "Rivet Turret", "Place a turret that fires rivets.");
        }
    }

    // A body component holding plain data objects whose fields name the slot their skill goes into.
    public class Toolbox : MonoBehaviour
    {
        public List<Attachment> attachments = new List<Attachment>();
    }

    [Serializable]
    public class Attachment
    {
        public SkillDef specialSkill;
    }
}

namespace ExampleMod.States
{
    // Puts the overdrive over the primary while it runs.
    public class Overclock : BaseState
    {
        public void OnEnter(SkillLocator skillLocator)
        {
            skillLocator.primary.SetSkillOverride(this, TinkerSkills.overdrive, GenericSkill.SkillOverridePriority.Contextual);
        }
    }

    public class Wrench : BaseState
    {
        public SkillDef secondaryUpgrade;
    }

    public class Warp : BaseState
    {
        public SkillStateOverrideData overrides = new SkillStateOverrideData();

        public void OnEnter()
        {
            overrides.utilitySkillOverride = TinkerSkills.phase;
        }
    }
}
