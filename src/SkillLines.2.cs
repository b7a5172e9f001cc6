using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SubSkillsDisplay {
    /// <summary>
    /// One skill for display, from the game or a mod: its icon, its name and, where it came from a
    /// mod, the mod that gave it, its description and its keywords.
    /// </summary>
    readonly struct SkillEntry {
        /// <summary>
        /// The non-greedy match removes each keyword title on its own rather than everything
        /// between the first and the last.
        /// </summary>
        static readonly Regex keywordTitle = new Regex(@"<style=cKeywordName>.*?</style>", RegexOptions.Singleline);
        /// <summary>
        /// The pattern is anchored at both ends, so the style is stripped only when it wraps the
        /// whole description.
        /// </summary>
        static readonly Regex subduedBody = new Regex(@"^<style=cSub>(.*)</style>$", RegexOptions.Singleline);

        internal readonly Sprite icon;
        readonly string nameToken;
        readonly string sourceToken;
        readonly string descriptionToken;
        readonly string[] keywordTokens;

        /// <summary>
        /// An entry from a skill's own display data.
        /// </summary>
        static internal SkillEntry Of(SkillDef skill) {
            return new SkillEntry(skill.icon, skill.skillNameToken, null, skill.skillDescriptionToken, skill.keywordTokens);
        }

        /// <summary>
        /// An entry from an <see cref="ExtraSkill"/> a mod added, naming the mod that gave it.
        /// </summary>
        static internal SkillEntry Of(ExtraSkill extra) {
            return new SkillEntry(extra.skill.icon, extra.skill.skillNameToken, extra.sourceToken, extra.descriptionToken, extra.skill.keywordTokens);
        }

        /// <summary>
        /// An entry from a body's passive.
        /// </summary>
        static internal SkillEntry Of(SkillLocator.PassiveSkill passive) {
            return new SkillEntry(passive.icon, passive.skillNameToken, null, passive.skillDescriptionToken,
                string.IsNullOrEmpty(passive.keywordToken) ? null : new string[1] { passive.keywordToken });
        }

        SkillEntry(Sprite icon, string nameToken, string sourceToken, string descriptionToken, string[] keywordTokens) {
            this.icon = icon;
            this.nameToken = nameToken;
            this.sourceToken = sourceToken;
            this.descriptionToken = descriptionToken;
            this.keywordTokens = keywordTokens;
        }

        internal string Title {
            get {
                string name = Language.GetString(nameToken);
                string source = string.IsNullOrEmpty(sourceToken) ? null : Language.GetString(sourceToken);
                // The source is added only when it differs from the name. For example, a skill
                // named "Dash" from source "Foo" shows "Dash (Foo)", while a source that is also
                // "Dash" shows just "Dash".
                return string.IsNullOrEmpty(source) || source == name ? name : $"{name} ({source})";
            }
        }

        /// <summary>
        /// The skill's description without its keyword titles; a description wholly in the subdued
        /// style loses that style.
        /// </summary>
        internal string Description {
            get {
                string raw = Language.GetString(descriptionToken);
                string body = keywordTitle.Replace(raw, string.Empty).Trim();
                Match subdued = subduedBody.Match(body);
                return subdued.Success ? subdued.Groups[1].Value : body;
            }
        }

        /// <summary>
        /// The hover text, in the logbook's hover format: the skill's title and description, then its
        /// keywords.
        /// </summary>
        internal string HoverText(Color color) {
            string description = Description;
            // The body colour is passed at 20% alpha for the hover format's colour slot. Only this
            // copy changes, because Color is a struct.
            color.a = 0.2f;
            string header = Language.GetStringFormatted("LOGBOOK_HOVER_DESCRIPTION_FORMAT", Title, description, ColorUtility.ToHtmlStringRGBA(color));
            // The keyword lookup is given the cleaned description as well as the token list.
            string[] keywords = Keywords.For(keywordTokens, description).Select(Language.GetString).ToArray();
            // Keywords follow the header, with a blank line between each block.
            return keywords.Length > 0 ? $"{header}\n\n{string.Join("\n\n", keywords)}" : header;
        }
    }

    /// <summary>
    /// One line of skills on the Abilities panel: a title token and the entries under it.
    /// </summary>
    sealed class SkillLine {
        internal const string MiscTitleToken = "LOADOUT_SKILL_MISC";

        internal readonly string titleToken;
        internal readonly List<SkillEntry> entries = new List<SkillEntry>();

        internal SkillLine(string titleToken) {
            this.titleToken = titleToken;
        }

        /// <summary>
        /// The game's title token for a slot.
        /// </summary>
        static internal string TitleFor(SkillSlot slot) {
            switch (slot) {
                case SkillSlot.Primary:
                    return "LOADOUT_SKILL_PRIMARY";
                case SkillSlot.Secondary:
                    return "LOADOUT_SKILL_SECONDARY";
                case SkillSlot.Utility:
                    return "LOADOUT_SKILL_UTILITY";
                case SkillSlot.Special:
                    return "LOADOUT_SKILL_SPECIAL";
                default:
                    return MiscTitleToken;
            }
        }

        /// <summary>
        /// One line per line key the extra skills name, ordered by slot with slotless lines last; a
        /// slotless line is titled by its line token, else <see cref="MiscTitleToken"/>.
        /// </summary>
        static internal List<SkillLine> FromExtras(IEnumerable<ExtraSkill> extras) {
            List<SkillLine> lines = new List<SkillLine>();
            // Lines are grouped by key and ordered by the slot of their first entry, with slotless
            // lines last. OrderBy is stable, so groups with the same slot keep the order they
            // first appeared in.
            foreach (IGrouping<string, ExtraSkill> line in extras.GroupBy(extra => extra.LineKey).OrderBy(group => Order(group.First().slot))) {
                ExtraSkill first = line.First();
                // A slotted line takes the game's slot title. A slotless line uses its own token,
                // or the misc title when it has none.
                SkillLine skillLine = new SkillLine(first.slot != SkillSlot.None ? TitleFor(first.slot) : first.lineToken ?? MiscTitleToken);
                skillLine.entries.AddRange(line.Select(SkillEntry.Of));
                lines.Add(skillLine);
            }
            return lines;
        }

        static int Order(SkillSlot slot) {
            // Slotless lines get 4, which sorts them after the four slot values.
            return slot != SkillSlot.None ? (int)slot : 4;
        }
    }

    /// <summary>
    /// Puts <see cref="SkillLine"/>s on a menu, each as a copy of the Loadout tab's row with a button
    /// per skill that shows the skill's text on hover.
    /// </summary>
    static class SkillLines {
        internal const float LineHeight = 96f;
        /// <summary>
        /// Returns the rows it made, or an empty list when the Loadout tab's prefabs aren't loaded.
        /// </summary>
        internal static List<GameObject> Build(RectTransform container, IEnumerable<SkillLine> lines, Color color, LanguageTextMeshController hoverText, UILayerKey requiredTopLayer) {
            List<GameObject> rows = new List<GameObject>();
            GameObject rowPrefab = LoadoutPanelController.rowPrefab;
            GameObject buttonPrefab = LoadoutPanelController.loadoutButtonPrefab;
            if (!rowPrefab || !buttonPrefab) {
                Log.Warning("The Loadout tab's row prefabs aren't loaded; skill lines can't be shown.");
                return rows;
            }

            foreach (SkillLine line in lines) {
                GameObject row = UnityEngine.Object.Instantiate(rowPrefab, container, false);
                row.name = "SkillLine";
                rows.Add(row);

                // The row's selection highlight isn't wanted.
                Transform highlight = row.transform.Find("ButtonSelectionHighlight, Checkbox");
                if (highlight) {
                    UnityEngine.Object.Destroy(highlight.gameObject);
                }

                // The row's label is the line's title, in the body's colour.
                Transform slotLabel = row.transform.Find("SlotLabel");
                if (slotLabel) {
                    LanguageTextMeshController label = slotLabel.GetComponent<LanguageTextMeshController>();
                    if (label) {
                        label.token = line.titleToken;
                    }
                    HGTextMeshProUGUI text = slotLabel.GetComponent<HGTextMeshProUGUI>();
                    if (text) {
                        text.color = color;
                    }
                }

                // The buttons go into the row's button container, before its spacer.
                Transform buttons = row.transform.Find("ButtonContainer") ?? row.transform;
                foreach (SkillEntry entry in line.entries) {
                    AddButton(buttonPrefab, buttons, entry, color, hoverText, requiredTopLayer);
                }
                // Moving the spacer last keeps it after the buttons added above.
                buttons.Find("Spacer")?.SetAsLastSibling();
            }

            return rows;
        }

        /// <summary>
        /// Makes a button that shows a skill's text on hover but does nothing when clicked.
        /// </summary>
        static void AddButton(GameObject buttonPrefab, Transform parent, SkillEntry entry, Color color, LanguageTextMeshController hoverText, UILayerKey requiredTopLayer) {
            GameObject buttonObject = UnityEngine.Object.Instantiate(buttonPrefab, parent, false);
            HGButton button = buttonObject.GetComponent<HGButton>();
            if (!button) {
                return;
            }

            if (button.targetGraphic is Image image) {
                image.sprite = entry.icon;
            }
            // Every button shares the one hover text box, and each sets its own text when hovered.
            button.updateTextOnHover = true;
            button.hoverLanguageTextMeshController = hoverText;
            button.hoverToken = entry.HoverText(color);
            button.requiredTopLayer = requiredTopLayer;
            button.interactable = true;
            // The button stays interactable so hover and selection work, while pointer and gamepad
            // clicks are turned off.
            button.disablePointerClick = true;
            button.disableGamepadClick = true;
            ColorBlock colors = button.colors;
            // A multiplier of 1 keeps the icon's colours as they are in every button state.
            colors.colorMultiplier = 1f;
            button.colors = colors;

            TooltipProvider tooltip = buttonObject.GetComponent<TooltipProvider>();
            if (tooltip) {
                // The prefab's tooltip is removed, since the hover box already shows the same
                // text.
                UnityEngine.Object.Destroy(tooltip);
            }
        }
    }
}
