/*
 * Walks one character select screen through the Extra Skills header tab. Picking Marksman shows
 * the tab as a third header button, and clicking it swaps the skill strip for the extra panel,
 * whose lines and hover texts are read back through Play's helpers. The same controller is then
 * repicked for Commander and Brawler. That covers the panel being rebuilt in place, the tab
 * greying out and leaving header navigation for a survivor with no extras, and the tab coming back
 * when Marksman is picked again.
 */
using System.Linq;
using Host;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace SubSkillsDisplay.Tests
{
    public class ExtraSkillsTabTests
    {
        [Fact]
        public void TheTabFollowsLoadoutListsTheSurvivorsExtrasAndGreysOutForOneWithNone()
        {
            using var play = new Play();
            CharacterSelectController select = play.Pick(Game.OpenCharacterSelect(), ExampleContent.marksman);
            Assert.Equal(new[] { "GenericMenuButton (Skills) \"Skills\"", "GenericMenuButton (Loadout) \"Loadout\"", "GenericMenuButton (Extra Skills) \"Extra Skills\"" },
                Screens.HeaderButtons(select));

            MPButton tab = Screens.Button(select, "Extra Skills");
            // Fetched before the click so its headers list can be checked after each repick.
            var navigation = select.GetComponentInChildren<HGHeaderNavigationController>();
            tab.onClick.Invoke();
            Transform panel = Play.ExtraPanel(select);
            Assert.True(panel.gameObject.activeSelf);
            Assert.False(select.skillStripContainer.gameObject.activeSelf);
            Assert.Equal(new[] { "Primary: texRifle -> texHeavyShot texReload" }, Play.Lines(panel));
            // Index 1 is Heavy Shot, the first hover after Rifle's; the arrow entry has no hover
            // and Hovers filters it out.
            Assert.Equal("<style=cIsHealing>Heavy Shot (Heavy Scope)</style>\n"
                + "<mark=#66B2FF33>Fire a <style=cIsDamage>Piercing</style> round for <style=cIsDamage>1000% damage</style>.</mark>\n\n"
                + "<style=cKeywordName>Pierce</style><style=cSub>Passes through every enemy in a line.</style>", Play.Hovers(panel)[1]);

            // A panel that changes size is refitted once the size holds.
            Assert.Equal(76f, Screens.Tile(panel));
            ((RectTransform)panel).sizeDelta = new Vector2(300f, 300f);
            Frame.Run(2);
            // At 300 by 300 the tile shrinks from its full 76 into this range; two frames are run
            // because the refit waits until the new size has held.
            Assert.InRange(Screens.Tile(panel), 32f, 40f);

            // Every unlocked choice counts, the supply drop not chosen too.
            play.Pick(select, ExampleContent.commander);
            Assert.Equal(new[] { "Primary: texShotgun -> texHealingBeacon texShockingBeacon", "Secondary: texTaser -> texResupplyBeacon" }, Play.Lines(panel));

            play.Pick(select, ExampleContent.brawler);
            var group = tab.GetComponent<CanvasGroup>();
            Assert.False(group.interactable);
            // Half alpha with interactable false is the greyed state; dropping the tab from
            // navigation.headers keeps header navigation off it, and the skill strip is shown
            // again.
            Assert.Equal(0.5f, group.alpha);
            Assert.DoesNotContain(navigation.headers, header => header.headerButton == tab);
            Assert.True(select.skillStripContainer.gameObject.activeSelf);

            play.Pick(select, ExampleContent.marksman);
            Assert.True(group.interactable);
            Assert.Contains(navigation.headers, header => header.headerButton == tab);
        }
    }
}
