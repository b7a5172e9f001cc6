/*
 * Registers the plugin with BepInEx; on load it sets up logging first, reads three config entries,
 * then runs the extra-skills tab and pause-panel setup, and adds the hierarchy dump only when its
 * option is on.
 */
using BepInEx;
using BepInEx.Configuration;

namespace SubSkillsDisplay;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class SubSkillsDisplayPlugin : BaseUnityPlugin
{
    public const string PluginAuthor = "fennerel-ror2";
    public const string PluginName = "SubSkillsDisplay";
    public const string PluginGuid = "fennerel-ror2.SubSkillsDisplay";
    public const string PluginVersion = "1.4.0";

    public void Awake()
    {
        // Runs before the setup calls below, so their code can already log.
        Log.Init(Logger);

        // The value is read once here and copied into a static field; this method never reads it
        // again.
        ExtraSkillCatalog.includeModdedSurvivors = Config.Bind(
            "General", "ModdedSurvivors", true,
            "Also lists extra skills of survivors from other mods: skills their mod swaps in that no "
          + "loadout offers. Off, only the vanilla survivors' are listed.").Value;

        var logExtraSkills = Config.Bind(
            "Debug", "LogExtraSkills", false,
            "Logs every unlocked survivor's extra skills, across all unlocked loadouts, the first time "
          + "character select opens.").Value;

        var dumpHierarchy = Config.Bind(
            "Debug", "LogCharacterSelectHierarchy", false,
            "Logs character select's left-hand panel tree once, to check the Extra Skills tab's layout.").Value;

        ExtraSkillsTab.Init(logExtraSkills);
        PauseAbilitiesPanel.Init();

        // The option defaults to false, so the dump runs only when it is turned on.
        if (dumpHierarchy)
        {
            CharacterSelectDump.Init();
        }

        Log.Info($"{PluginName} {PluginVersion} ready.");
    }
}
