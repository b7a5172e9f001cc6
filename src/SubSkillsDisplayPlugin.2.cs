using BepInEx;

namespace SubSkillsDisplay
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class SubSkillsDisplayPlugin : BaseUnityPlugin
    {
        // They have to stay constant.
        public const string PluginAuthor = "fennerel-ror2";
        public const string PluginName = "SubSkillsDisplay";
        public const string PluginGuid = PluginAuthor + "." + PluginName;
        public const string PluginVersion = "1.1.4";

        public void Awake()
        {
            Log.Init(Logger);
            // Read once at load; changing the setting takes effect on the next start.
            ExtraSkillCatalog.includeModdedSurvivors = Config.Bind("General", "ModdedSurvivors", true,
                "Also lists extra skills of survivors from other mods: skills their mod swaps in that no loadout offers. " +
                "Off, only the vanilla survivors' are listed.").Value;
            bool extraSkillsLogging = Config.Bind("Debug", "LogExtraSkills", false,
                "Logs every unlocked survivor's extra skills, across all unlocked loadouts, the first time character select opens.").Value;
            bool characterSelectDump = Config.Bind("Debug", "LogCharacterSelectHierarchy", false,
                "Logs character select's left-hand panel tree once, to check the Extra Skills tab's layout.").Value;
            ExtraSkillsTab.Init(extraSkillsLogging);
            PauseAbilitiesPanel.Init();
            if (characterSelectDump)
            {
                CharacterSelectDump.Init();
            }

            Log.Info(PluginName + " " + PluginVersion + " ready.");
        }
    }
}
