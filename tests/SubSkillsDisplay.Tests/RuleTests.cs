/*
 * Each test gets a freshly booted game from the constructor and a frame reset from Dispose. It
 * builds skills and bodies through Game and calls SkillLines, SkillLine, SkillEntry, Keywords and
 * UiHierarchy directly, without loading any plug-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

namespace SubSkillsDisplay.Tests
{
    // The rules the tab and the panel rest on: tile fitting, lines and chains, entry texts, keywords and
    // finding a copy's counterpart.
    public class RuleTests : IDisposable
    {
        public RuleTests() => Game.Boot(Path.GetTempPath());

        public void Dispose() => Frame.Reset();

        /// <summary>
        /// Rows alternate skill and arrow entries, so Line(3) is skill, arrow, skill and Line(1, 1)
        /// is two rows of one skill each.
        /// </summary>
        private static SkillLine Line(params int[] rowLengths)
        {
            var line = new SkillLine("LINE");
            foreach (int length in rowLengths)
            {
                line.rows.Add(Enumerable.Range(0, length).Select(i => i % 2 == 1 ? SkillEntry.Arrow : SkillEntry.Of(Game.NewSkill("T", "T", "T"))).ToList());
            }

            return line;
        }

        [Fact]
        public void FitTileIsBoundByWidthBesideTheTitleAndByHeightAndClamped()
        {
            // Skill, arrow, skill needs 208 at full size; 104 beside the 136 title gives half.
            Assert.Equal(38f, SkillLines.FitTile(new[] { Line(3) }, 240f, 1000f, 0f));
            // One line of one row: 20 of padding stays, the row's 76 scales into what is left of 58.
            Assert.Equal(38f, SkillLines.FitTile(new[] { Line(1) }, 1000f, 58f, 0f));
            // A cramped height is held at 32, and the next case shows that ample space gives the
            // full 76, so tiles stay within that range.
            Assert.Equal(32f, SkillLines.FitTile(new[] { Line(1), Line(1, 1) }, 1000f, 40f, 8f));
            Assert.Equal(76f, SkillLines.FitTile(new[] { Line(1) }, 1000f, 1000f, 0f));
        }

        [Fact]
        public void FromExtrasOrdersSlotLinesFirstAndChainsEachReplacedSkillToWhatReplacesIt()
        {
            GameObject body = Game.NewBody("RULE", "Rule", Color.white);
            SkillDef rifle = Game.NewSkill("RULE_RIFLE", "Rifle", "Shoots.");
            SkillDef scope = Game.NewSkill("RULE_SCOPE", "Scope", "Aims.");
            Game.AddSlot(body, SkillSlot.Primary, rifle);
            Game.AddSlot(body, SkillSlot.Secondary, scope);
            Game.AddPack("RoR2.BaseContent", new[] { Game.NewSurvivor(body) });
            // Built from a fresh Loadout, so the slot chains start from the body's Rifle and
            // Scope.
            var loadout = SurvivorLoadout.FromLoadout(BodyCatalog.FindBodyIndex(body), new Loadout(), null);
            // An extra with a given slot, an optional skill it replaces and an optional line token
            // of its own; the other arguments are fixed.
            ExtraSkill Extra(string title, SkillSlot slot, SkillDef replaces = null, string line = null) =>
                new ExtraSkill(Game.NewSkill("RULE_" + title, title, title), slot, null, true, true, null, line, replaces);

            List<SkillLine> lines = SkillLine.FromExtras(loadout, new[]
            {
                Extra("Flare", SkillSlot.None, line: "ROW"),
                Extra("Zoom", SkillSlot.Secondary, scope),
                Extra("Snipe", SkillSlot.Primary, scope),
                Extra("Burst", SkillSlot.Primary),
                Extra("Spray", SkillSlot.Primary),
                Extra("Orphan", SkillSlot.Special),
            });

            // Slot lines come first in slot order, and slotless Flare goes last on its own ROW
            // line; Special gets a line even though the body has no special slot.
            Assert.Equal(new[] { "LOADOUT_SKILL_PRIMARY", "LOADOUT_SKILL_SECONDARY", "LOADOUT_SKILL_SPECIAL", "ROW" }, lines.Select(line => line.titleToken));
            // Snipe replaces Scope, so its chain starts from Scope although it is listed under
            // Primary; Burst and Spray replace nothing and follow the slot's Rifle in one row.
            Assert.Equal(new[] { "texScope -> texSnipe", "texRifle -> texBurst texSpray" },
                lines[0].rows.Select(row => string.Join(" ", row.Select(entry => entry.isArrow ? "->" : entry.icon.name))));
            // Orphan has no slot skill to follow, so its row holds it alone with no arrow.
            Assert.Equal(new[] { "texOrphan" }, lines[2].rows.Select(row => string.Join(" ", row.Select(entry => entry.icon.name))));
        }

        [Fact]
        public void AnEntryShowsItsSourceUnlessItIsTheNameAndItsDescriptionWithoutKeywordTitlesOrAWholeSubduedWrap()
        {
            SkillDef dash = Game.NewSkill("RULE_DASH", "Dash", "<style=cKeywordName>Agile</style><style=cSub>Moves fast.</style>");
            Language.english.SetStringByToken("RULE_BOOTS", "Boots");
            Language.english.SetStringByToken("RULE_MIXED", "Plain <style=cSub>and subdued</style>");

            // A source token that differs from the skill's name token is added in parentheses;
            // when it equals the name token, nothing is added.
            Assert.Equal("Dash (Boots)", SkillEntry.Of(new ExtraSkill(dash, SkillSlot.Utility, "RULE_BOOTS", true, true)).Title);
            Assert.Equal("Dash", SkillEntry.Of(new ExtraSkill(dash, SkillSlot.Utility, dash.skillNameToken, true, true)).Title);
            // The keyword title and a cSub wrap covering the whole description are stripped, while
            // a description that is only partly subdued keeps its tags.
            Assert.Equal("Moves fast.", SkillEntry.Of(dash).Description);
            Assert.Equal("Plain <style=cSub>and subdued</style>", SkillEntry.Of(new ExtraSkill(dash, SkillSlot.Utility, null, true, true, "RULE_MIXED")).Description);
            // The name is shown in cIsHealing, then the description is marked with the colour's
            // hex followed by 33, so white gives FFFFFF33.
            Assert.Equal("<style=cIsHealing>Dash</style>\n<mark=#FFFFFF33>Moves fast.</mark>", SkillEntry.Of(dash).HoverText(Color.white));
        }

        [Fact]
        public void KeywordsAreTheSkillsOwnPlusHighlightedNamesAndLeaveOutAnUnstatedCost()
        {
            // Clears the cached name-to-token map by reflection so the keywords set below are read
            // fresh.
            typeof(Keywords).GetField("tokenByName", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            (string token, string text)[] keywords =
            {
                ("KEYWORD_SHOCK", "<style=cKeywordName>Shock</style>Stuns."),
                ("KEYWORD_BLEED", "<style=cKeywordName>Bleed</style>Hurts."),
                ("KEYWORD_BLEED_TWO", "<style=cKeywordName>Bleed</style>Hurts again."),
                ("RULE_FROST", "<style=cKeywordName>Frost</style>Slows."),
                ("KEYWORD_FROST", "<style=cKeywordName>Frost</style>Freezes."),
                ("KEYWORD_BLOOD", "<style=cKeywordName>Costs X% Health</style>Spends health."),
            };
            foreach (var (token, text) in keywords)
            {
                Language.english.SetStringByToken(token, text);
            }

            Game.AddPack("RoR2.BaseContent", new SurvivorDef[0], Game.NewSkill("RULE_ALL", "All", "All", null, keywords.Select(keyword => keyword.token).ToArray()));
            Language.english.SetStringByToken("RULE_PAID_DESCRIPTION", "<style=cIsHealth>Costs 25% Health</style>.");
            Language.english.SetStringByToken("RULE_FREE_DESCRIPTION", "Free.");

            // Duplicates and the empty token are dropped, and the skill's own keyword comes first.
            // Then come names in highlighted text: "Shocks" finds Shock, and Frost gives
            // KEYWORD_FROST rather than RULE_FROST. Bleed, a name two keywords share, is not
            // added.
            Assert.Equal(new[] { "KEYWORD_BLOOD", "KEYWORD_SHOCK", "KEYWORD_FROST" },
                Keywords.For(new[] { "KEYWORD_BLOOD", "", "KEYWORD_BLOOD" }, "<style=cIsDamage>Shocks</style> and <style=cIsUtility>Frost</style> and <style=cIsDamage>Bleed</style>",
                    "RULE_PAID_NAME", "RULE_PAID_DESCRIPTION"));
            // The health-cost keyword is dropped when the description states no cost, as with
            // "Free.".
            Assert.Empty(Keywords.For(new[] { "KEYWORD_BLOOD" }, "", "RULE_FREE_NAME", "RULE_FREE_DESCRIPTION"));
        }

        [Fact]
        public void ACounterpartIsFoundByItsPathAndNotOutsideTheRootOrInACopyThatDiverged()
        {
            var root = new GameObject("Root");
            var child = new GameObject("Child");
            child.transform.SetParent(root.transform, false);
            var leaf = new GameObject("Leaf");
            leaf.transform.SetParent(child.transform, false);
            GameObject copy = UnityEngine.Object.Instantiate(root);

            // The counterpart is the copy's object at the same child path, not the original.
            Assert.Equal("Leaf", UiHierarchy.Counterpart(root.transform, copy.transform, leaf).name);
            Assert.NotSame(leaf, UiHierarchy.Counterpart(root.transform, copy.transform, leaf));
            // Root lies outside the given root, Child, so no counterpart is found.
            Assert.Null(UiHierarchy.Counterpart(child.transform, copy.transform, root));
            UnityEngine.Object.Destroy(copy.transform.GetChild(0).GetChild(0).gameObject);
            // Once the copy's Leaf is destroyed, the path no longer resolves and the result is
            // null.
            Assert.Null(UiHierarchy.Counterpart(root.transform, copy.transform, leaf));
        }
    }
}
