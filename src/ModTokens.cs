using RoR2;

namespace SubSkillsDisplay;

/// The mod's own tokens, next to the ones it borrows from the game.
internal static class ModTokens
{
    internal const string ExtraTab = "SUBSKILLSDISPLAY_TAB_EXTRA";
    internal const string ExtraIntro = "SUBSKILLSDISPLAY_EXTRA_INTRO";
    internal const string PauseAbilities = "SUBSKILLSDISPLAY_PAUSE_ABILITIES";
    internal const string PauseIntro = "SUBSKILLSDISPLAY_PAUSE_INTRO";
    internal const string PassiveLine = "SUBSKILLSDISPLAY_LINE_PASSIVE";
    /// <summary>
    /// Borrowed from the game: Register sets no text for it, so its label comes from the game's own
    /// language data.
    /// </summary>
    internal const string Back = "SUBMENU_BACK";

    /// Adds the English text for the tokens, if the English language is loaded.
    internal static void Register()
    {
        Language english = Language.english;
        // Without the English language nothing is set, and the mod's tokens are left without
        // English text.
        if (english == null)
        {
            return;
        }

        english.SetStringByToken(ExtraTab, "Extra Skills");
        english.SetStringByToken(ExtraIntro,
            "<style=cSub>What this survivor's skills turn into during a run, in the line of the skill they "
            + "replace. Hover one for details. Skills from choices you haven't unlocked are hidden.</style>");
        english.SetStringByToken(PauseAbilities, "Abilities");
        english.SetStringByToken(PauseIntro,
            "<style=cSub>Your skills, each followed by what it turns into during the run. Hover one for details.</style>");
        english.SetStringByToken(PassiveLine, "Passive");
    }
}
