using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SubSkillsDisplay;

// One skill-page entry: the icon, the skill's heading text, and its body text.
internal readonly struct SkillStrip {
    // Stripped from a description, along with the surrounding subdued block, to leave the plain body text.
    private static readonly Regex keywordTitle = new("<style=cKeywordName>.*?</style>", RegexOptions.Singleline);
    /// <summary>
    /// Anchored at both ends, with no closing tag inside, so it unwraps a body only when one cSub
    /// block spans all of it; a body with plain text outside the block is left as is.
    /// </summary>
    private static readonly Regex subduedBody = new("^<style=cSub>((?:(?!</style>).)*)</style>$", RegexOptions.Singleline);

    private readonly Sprite icon;
    private readonly string nameToken;
    private readonly string sourceToken;
    private readonly string descriptionToken;
    private readonly string[] keywordTokens;

    private SkillStrip(Sprite icon, string nameToken, string sourceToken, string descriptionToken, string[] keywordTokens) {
        this.icon = icon;
        this.nameToken = nameToken;
        this.sourceToken = sourceToken;
        this.descriptionToken = descriptionToken;
        this.keywordTokens = keywordTokens;
    }

    internal static SkillStrip Of(SkillDef skill) =>
        new(skill.icon, skill.skillNameToken, null, skill.skillDescriptionToken, skill.keywordTokens);

    internal static SkillStrip Of(ExtraSkill extra) =>
        new(extra.skill.icon, extra.skill.skillNameToken, extra.sourceToken, extra.descriptionToken, extra.skill.keywordTokens);

    private static SkillStrip Of(SkillLocator.PassiveSkill passive) =>
        new(passive.icon, passive.skillNameToken, null, passive.skillDescriptionToken,
            string.IsNullOrEmpty(passive.keywordToken) ? null : new[] { passive.keywordToken });

    internal static List<SkillStrip> SkillsTab(SurvivorLoadout body) {
        var strips = new List<SkillStrip>();
        // An invalid loadout yields an empty list, never null.
        if (!body.IsValid) return strips;

        // "None" shows no passive icon at all, so the passive leads the tab only where one exists.
        if (body.skillLocator.passiveSkill.enabled) strips.Add(Of(body.skillLocator.passiveSkill));
        // Slot order is kept, so strips follow the loadout's own slot order after any passive.
        strips.AddRange(body.slots
            .Where(slot => !slot.hideInCharacterSelect)
            .Select(body.Selected)
            .Where(skill => skill)
            .Select(Of));

        return strips;
    }

    internal void Fill(RectTransform strip, Color nameColor) {
        // An unplaceable path must not throw out of every page build.
        var icon = strip.Find("Inner/Icon")?.GetComponent<Image>();
        var name = strip.Find("Inner/SkillDescriptionPanel/SkillName")?.GetComponent<TMP_Text>();
        var description = strip.Find("Inner/SkillDescriptionPanel/SkillDescription")?.GetComponent<TMP_Text>();
        var hover = strip.GetComponent<HGButton>();

        // Strips are activated before filling, so a strip with missing children still shows.
        strip.gameObject.SetActive(true);

        if (icon) icon.sprite = this.icon;
        if (name) {
            name.SetText(Title(), true);
            name.color = nameColor;
        }
        if (description) description.SetText(Description(), true);
        if (hover) hover.hoverToken = Keywords();
    }

    private string Title() {
        string name = Language.GetString(nameToken);
        // A null or empty source token means no source, so only the name is shown.
        string source = string.IsNullOrEmpty(sourceToken) ? null : Language.GetString(sourceToken);

        // Matching names would only repeat the word.
        return !string.IsNullOrEmpty(source) && source != name
            ? name + " <style=cStack>(" + source + ")</style>"
            : name;
    }

    private string Description() {
        // Every keyword title is cut out before the subdued match, so a body whose only text
        // outside a cSub block was keyword titles ends up wrapped whole and gets unwrapped below.
        string body = keywordTitle.Replace(Language.GetString(descriptionToken), string.Empty).Trim();
        Match subdued = subduedBody.Match(body);
        return subdued.Success ? subdued.Groups[1].Value : body;
    }

    private string Keywords() {
        // No keywords gives an empty hover token rather than null.
        if (keywordTokens == null || keywordTokens.Length == 0) return string.Empty;

        var hover = new StringBuilder();
        // Each entry ends in a blank line, so the hover text also ends with two newlines after the
        // last keyword.
        foreach (string token in keywordTokens) hover.Append(Language.GetString(token)).Append("\n\n");
        return hover.ToString();
    }
}
