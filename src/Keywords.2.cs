using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using RoR2.Skills;

namespace SubSkillsDisplay
{
    // Finds which keyword terms a skill uses - its own keyword tokens plus those whose
    // names appear highlighted in its description - so the hover text only lists the
    // relevant glossary entries.
    internal static class Keywords
    {
        // "<style=cKeywordName>Remove Relic</style>" -> "Remove Relic"
        private static readonly Regex keywordName = new Regex("<style=cKeywordName>(.*?)</style>", RegexOptions.Singleline);

        // Highlighted spans of a description, where keyword names are looked for.
        private static readonly Regex highlighted = new Regex("<style=c[A-Za-z]+>(.*?)</style>", RegexOptions.Singleline);
        /// <summary>
        /// Strips any remaining markup so only visible text is matched.
        /// </summary>
        private static readonly Regex tags = new Regex("<[^>]+>");

        // Keyword name -> keyword token, case-insensitive, rebuilt when the language
        // changes. A name shared by two tokens maps to the vanilla KEYWORD_ one, or to
        // null when that does not decide it.
        private static Dictionary<string, string> tokenByName;
        private static string builtForLanguage;

        internal static List<string> For(string[] ownTokens, string description)
        {
            Build();
            // Own tokens come first in their given order, with nulls, empties and duplicates
            // dropped; matched keywords are appended after them.
            var tokens = (ownTokens ?? Array.Empty<string>()).Where(token => !string.IsNullOrEmpty(token)).Distinct().ToList();

            foreach (Match match in highlighted.Matches(description ?? string.Empty))
            {
                string text = tags.Replace(match.Groups[1].Value, string.Empty);
                // Every known name is tested against every highlighted span, so the cost grows
                // with names times spans.
                foreach (KeyValuePair<string, string> pair in tokenByName)
                {
                    // Null entries are ambiguous names and are skipped. The optional suffix lets a
                    // plural or past form of a name match, with word boundaries on both sides.
                    if (pair.Value != null && !tokens.Contains(pair.Value)
                        && Regex.IsMatch(text, @"\b" + Regex.Escape(pair.Key) + @"(s|es|d|ed)?\b", RegexOptions.IgnoreCase))
                        tokens.Add(pair.Value);
                }
            }
            return tokens;
        }

        private static void Build()
        {
            // Rebuilt lazily on first use and after a language switch, since names come from
            // localized strings.
            if (tokenByName != null && builtForLanguage == Language.currentLanguageName)
                return;

            builtForLanguage = Language.currentLanguageName;
            tokenByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Keyword tokens of every skill, plus every body's passive keyword.
            IEnumerable<string> keywordTokens = SkillCatalog.allSkillDefs
                .Where(skill => skill && skill.keywordTokens != null)
                .SelectMany(skill => skill.keywordTokens)
                .Concat(BodyCatalog.allBodyPrefabBodyBodyComponents
                    .Where(body => body && body.GetComponent<SkillLocator>())
                    .Select(body => body.GetComponent<SkillLocator>().passiveSkill.keywordToken))
                .Where(token => !string.IsNullOrEmpty(token))
                .Distinct();

            // The bolded display name is what description text is matched against.
            foreach (string token in keywordTokens)
            {
                Match match = keywordName.Match(Language.GetString(token));
                string name = match.Success ? tags.Replace(match.Groups[1].Value, string.Empty).Trim() : null;
                // Names shorter than three characters are skipped; they would match far too much
                // description text.
                if (string.IsNullOrEmpty(name) || name.Length < 3)
                    continue;

                if (!tokenByName.TryGetValue(name, out var existing))
                    tokenByName[name] = token;
                else if (existing != null && existing != token)
                {
                    bool existingGeneric = existing.StartsWith("KEYWORD_", StringComparison.Ordinal);
                    bool tokenGeneric = token.StartsWith("KEYWORD_", StringComparison.Ordinal);
                    // Two generic or two non-generic tokens tie and the name maps to null;
                    // otherwise the KEYWORD_ token wins.
                    tokenByName[name] = existingGeneric == tokenGeneric ? null : existingGeneric ? existing : token;
                }
            }
        }
    }
}
