/*
 * Works out which keyword tokens a skill should list: its own tokens without unstated cost
 * keywords, plus any keyword whose name appears in a highlighted span of its description. Names
 * are looked up in a name-to-token map built from all skill keyword tokens and body passive
 * keyword tokens. The map is rebuilt whenever the current language changes.
 */
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace SubSkillsDisplay
{
    internal static class Keywords
    {
        static readonly Regex keywordName = new(@"<style=cKeywordName>(.*?)</style>", RegexOptions.Singleline);
        static readonly Regex highlighted = new(@"<style=c[A-Za-z]+>(.*?)</style>", RegexOptions.Singleline);
        static readonly Regex tags = new(@"<[^>]+>");
        /// <summary>
        /// Matches a lone X right before or right after a percent sign, as in "X%" or "% X".
        /// </summary>
        static readonly Regex amount = new(@"\bX(?=\s*%)|(?<=%\s*)X\b");

        static Dictionary<string, string> tokenByName;
        static string builtForLanguage;

        internal static List<string> For(string[] ownTokens, string description, string nameToken, string descriptionToken)
        {
            Build();

            // Own tokens keep their order, without empties, duplicates or unstated cost keywords.
            List<string> tokens = (ownTokens ?? Array.Empty<string>()).Where(token => !string.IsNullOrEmpty(token) && !IsUnstatedCost(token, descriptionToken)).Distinct().ToList();
            string area = Prefix(nameToken);

            foreach (Match span in highlighted.Matches(description ?? string.Empty))
            {
                string text = tags.Replace(span.Groups[1].Value, string.Empty);
                foreach (KeyValuePair<string, string> entry in tokenByName)
                {
                    if (entry.Value == null || tokens.Contains(entry.Value)) continue;
                    // Only KEYWORD_ tokens, or tokens whose prefix before the first underscore
                    // equals the skill name token's, are matched against the text.
                    if (!entry.Value.StartsWith("KEYWORD_", StringComparison.Ordinal) && Prefix(entry.Value) != area) continue;

                    // A plural or past ending may follow, case-insensitively; a name "Shock"
                    // matches "shocked" and "Shocks".
                    if (Regex.IsMatch(text, @"\b" + Regex.Escape(entry.Key) + @"(s|es|d|ed)?\b", RegexOptions.IgnoreCase)) tokens.Add(entry.Value);
                }
            }
            return tokens;
        }

        // A keyword whose name holds an "X" amount next to a "%" is left out unless the description names that cost with an actual number.
        static bool IsUnstatedCost(string token, string descriptionToken)
        {
            Match named = keywordName.Match(English(token));
            string name = named.Success ? tags.Replace(named.Groups[1].Value, string.Empty).Trim() : string.Empty;

            Match slot = amount.Match(name);
            if (!slot.Success) return false;

            // For the name "Costs X% health" this builds a pattern matching "Costs 15% health" or
            // "Costs 2.5% health".
            Regex cost = new(Regex.Escape(name.Substring(0, slot.Index)) + @"\d+(\.\d+)?" + Regex.Escape(name.Substring(slot.Index + 1)));
            // Both sides are read in English, so the cost check behaves the same whatever language
            // is current.
            return !highlighted.Matches(English(descriptionToken)).Any(span => cost.IsMatch(tags.Replace(span.Groups[1].Value, string.Empty)));
        }

        // Resolves a token in English, falling back to the current language.
        static string English(string token) => string.IsNullOrEmpty(token) ? string.Empty : (Language.english?.GetLocalizedStringByToken(token) ?? Language.GetString(token));

        static string Prefix(string token) => token?.Split('_')[0];

        static void Build()
        {
            // Names are taken from the current language so they match the localized descriptions
            // For scans.
            if (tokenByName != null && builtForLanguage == Language.currentLanguageName) return;

            builtForLanguage = Language.currentLanguageName;
            tokenByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            IEnumerable<string> tokens = SkillCatalog.allSkillDefs.Where(skill => skill && skill.keywordTokens != null).SelectMany(skill => skill.keywordTokens)
                .Concat(BodyCatalog.allBodyPrefabBodyBodyComponents.Where(body => body && body.GetComponent<SkillLocator>()).Select(body => body.GetComponent<SkillLocator>().passiveSkill.keywordToken)).Where(token => !string.IsNullOrEmpty(token)).Distinct();

            foreach (string token in tokens)
            {
                Match named = keywordName.Match(Language.GetString(token));
                string name = named.Success ? tags.Replace(named.Groups[1].Value, string.Empty).Trim() : null;
                // Names under three characters are skipped.
                if (string.IsNullOrEmpty(name) || name.Length < 3) continue;

                if (!tokenByName.TryGetValue(name, out string taken)) tokenByName[name] = token;
                else if (taken != null && taken != token)
                {
                    // A KEYWORD_ token wins over another token of the same name; any other clash matches nothing.
                    bool takenIsKeyword = taken.StartsWith("KEYWORD_", StringComparison.Ordinal);
                    bool tokenIsKeyword = token.StartsWith("KEYWORD_", StringComparison.Ordinal);
                    // A null entry stays null because later clashes check taken != null, so no
                    // later token of that name can claim it.
                    tokenByName[name] = takenIsKeyword == tokenIsKeyword ? null : takenIsKeyword ? taken : token;
                }
            }
        }
    }
}
