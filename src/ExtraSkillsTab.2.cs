using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SubSkillsDisplay
{
    // Adds an "Extra Skills" tab to character select, next to the Skills tab.
    //
    // The panel is a copy of the Skills tab's own skill strip (so it reads like the rest
    // of the menu), the tab button is a copy of the Skills header, and the listing is
    // filled in whenever CharacterSelectController.RebuildLocal runs.
    internal static class ExtraSkillsTab
    {
        private const string HeaderName = "SubSkillsDisplayExtra";

        /// <summary>
        /// Cleared after the first successful log, so the catalog is logged at most once per
        /// session even though Awake runs every time character select opens.
        /// </summary>
        private static bool logPending;

        internal static void Init(bool logExtraSkills)
        {
            logPending = logExtraSkills;

            On.RoR2.UI.CharacterSelectController.Awake += (orig, self) =>
            {
                orig(self);
                Build(self);

                UserProfile profile = LocalUserManager.GetFirstLocalUser()?.userProfile;
                // Logging needs a profile for the loadout; without one the flag stays set and the
                // next Awake tries again.
                if (logPending && profile is not null)
                {
                    logPending = false;
                    ExtraSkillCatalog.LogAll(profile);
                }
            };
            On.RoR2.UI.CharacterSelectController.RebuildLocal += (orig, self, deselectButtons) =>
            {
                // The stock rebuild runs first so the listing reflects the selection and loadout
                // it has just applied.
                orig(self, deselectButtons);

                ExtraSkillsView view = self.GetComponent<ExtraSkillsView>();
                // The view exists only when Build found a Skills tab, so screens that were skipped
                // are left alone.
                if (view)
                    view.Rebuild(self);
            };
        }

        private static void Build(CharacterSelectController controller)
        {
            RectTransform skillPanel = controller.skillStripContainer;
            HGHeaderNavigationController navigation = null;
            int skillsHeaderIndex = -1;

            if (skillPanel)
                foreach (HGHeaderNavigationController candidate in controller.GetComponentsInChildren<HGHeaderNavigationController>(true))
                {
                    // The Skills tab is recognised by its header owning the skill strip container;
                    // that index is reused below to copy its button and settings.
                    skillsHeaderIndex = candidate.headers.FindIndex(header => header.headerRoot == skillPanel.gameObject);
                    if (skillsHeaderIndex >= 0)
                    {
                        navigation = candidate;
                        break;
                    }
                }

            // Without the Skills header there is nothing to copy the panel and button from, so the
            // whole tab is left out.
            if (!navigation)
            {
                Log.Warning("Character select has no Skills tab to model the Extra Skills tab on; skipping it.");
                return;
            }

            // Tokens are registered before the copied text components are pointed at them.
            ModTokens.Register();

            var skillsHeader = navigation.headers[skillsHeaderIndex];

            // Put the tab right after Loadout; if there is no loadout panel at all, right
            // after the last header instead.
            int loadoutHeaderIndex = navigation.headers.FindIndex(header => header.headerRoot && header.headerRoot.GetComponent<LoadoutPanelController>());
            // When Loadout is absent the index is -1 and the last header is used, so the new tab
            // still lands after an existing button.
            MPButton loadoutButton = navigation.headers[loadoutHeaderIndex >= 0 ? loadoutHeaderIndex : navigation.headers.Count - 1].headerButton;

            // --- Panel ------------------------------------------------------
            // A copy of the stock strip, so it looks and behaves identically; only the
            // list is ours.
            GameObject panel = Object.Instantiate(skillPanel.gameObject, skillPanel.parent, false);
            panel.name = "ExtraSkillPanel";
            // Hidden until the navigation controller selects its header, like the other panels.
            panel.SetActive(false);

            VerticalLayoutGroup layout = panel.GetComponent<VerticalLayoutGroup>();
            if (layout)
            {
                // The rows own their height, so long descriptions do not push the rest
                // off the panel.
                layout.childControlHeight = true;
                layout.childForceExpandHeight = false;
            }

            // The copied panel's counterpart of the skill strip prefab supplies the hover
            // button and the description text the intro line is modelled on.
            GameObject strip = UiHierarchy.Counterpart(skillPanel, panel.transform, controller.skillStripPrefab);
            // Either may be missing on a changed strip layout; a null hover button just means rows
            // get no hover text.
            var skillHover = strip ? strip.GetComponent<HGButton>() : null;
            var hoverText = strip
                ? strip.transform.Find("Inner/SkillDescriptionPanel/SkillDescription")?.GetComponent<TMPro.TMP_Text>()
                : null;

            var tag = hoverText
                ? UiHierarchy.AddText(hoverText, panel.transform, "Intro", -1f)
                : null;
            if (tag)
                tag.transform.SetAsFirstSibling();

            // --- Tab button & navigation ------------------------------------
            MPButton tabButton = skillsHeader.headerButton;
            GameObject tab = Object.Instantiate(tabButton.gameObject, tabButton.transform.parent, false);
            tab.name = "GenericMenuButton (Extra Skills)";
            tab.transform.SetSiblingIndex(loadoutButton.transform.GetSiblingIndex() + 1);

            MPButton button = tab.GetComponent<MPButton>();
            // A fresh event drops the listeners copied from the Skills button, which would
            // otherwise open the Skills panel.
            button.onClick = new Button.ButtonClickedEvent();
            // Selects by this button, which must match the headerButton of the header added below.
            button.onClick.AddListener(() => navigation.ChooseHeaderByButton(button));

            LanguageTextMeshController copiedText = tab.GetComponent<LanguageTextMeshController>();
            if (copiedText)
                copiedText.token = "SUBSKILLSDISPLAY_TAB_EXTRA";

            // The copied tab's images and texts get painted in the survivor's colour like
            // the original's.
            controller.primaryColorImages = WithCopies(controller.primaryColorImages, tabButton.transform, tab.transform);
            controller.primaryColorTexts = WithCopies(controller.primaryColorTexts, tabButton.transform, tab.transform);

            navigation.headers.Add(new HGHeaderNavigationController.Header
            {
                headerButton = button,
                headerName = HeaderName,
                tmpHeaderText = UiHierarchy.Counterpart<TMPro.TextMeshProUGUI>(tabButton.transform, tab.transform, skillsHeader.tmpHeaderText),
                headerRoot = panel,
                AreConsolePlatformsSupported = skillsHeader.AreConsolePlatformsSupported,
                isPrimaryPlayerOnly = skillsHeader.isPrimaryPlayerOnly,
            });

            controller.gameObject.AddComponent<ExtraSkillsView>().Init(
                (RectTransform)panel.transform,
                tag,
                skillHover ? skillHover.hoverLanguageTextMeshController : null,
                skillHover ? skillHover.requiredTopLayer : null);
            Log.Info("Added the Extra Skills tab to character select.");
        }

        // The painted components plus, for each one under `original`, its counterpart
        // under `copy`.
        private static T[] WithCopies<T>(T[] painted, Transform original, Transform copy) where T : Component
        {
            if (painted is null) return null;
            var list = new List<T>(painted);
            foreach (T item in painted)
            {
                // Only items under the original tab have a counterpart; everything else is already
                // in the list and is not copied again.
                T counterpart = item && item.transform.IsChildOf(original) ? UiHierarchy.Counterpart(original, copy, item) : null;
                if (counterpart) list.Add(counterpart);
            }
            return list.ToArray();
        }

        internal class ExtraSkillsView : MonoBehaviour
        {
            private List<GameObject> rows = new List<GameObject>();
            private RectTransform panel;
            private TMPro.TMP_Text intro;
            private LanguageTextMeshController hoverText;
            private UILayerKey requiredTopLayer;

            internal void Init(RectTransform panel, TMPro.TMP_Text intro, LanguageTextMeshController hoverText, UILayerKey requiredTopLayer)
            {
                this.panel = panel;
                this.intro = intro;
                this.hoverText = hoverText;
                this.requiredTopLayer = requiredTopLayer;
            }

            internal void Rebuild(CharacterSelectController controller)
            {
                // Empty unless an unlocked survivor is selected.
                List<ExtraSkill> extras = new List<ExtraSkill>();
                // Grey is used when no survivor is selected or its body prefab has no component.
                Color bodyColor = Color.gray;

                LocalUser user = controller.localUser;
                NetworkUser networkUser = user?.currentNetworkUser;
                SurvivorDef survivor = networkUser ? networkUser.GetSurvivorPreference() : null;
                if (survivor && user.userProfile is not null && SurvivorCatalog.SurvivorIsUnlockedOnThisClient(survivor.survivorIndex))
                {
                    BodyIndex bodyIndex = SurvivorCatalog.GetBodyIndexFromSurvivorIndex(survivor.survivorIndex);
                    CharacterBody body = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
                    if (body)
                        bodyColor = body.bodyColor;

                    // The profile's current loadout.
                    Loadout loadout = Loadout.RequestInstance();
                    try
                    {
                        user.userProfile.CopyLoadout(loadout);
                        extras = ExtraSkillCatalog.For(SurvivorLoadout.FromLoadout(bodyIndex, loadout, user.userProfile), true);
                    }
                    finally
                    {
                        Loadout.ReturnInstance(loadout);
                    }
                }

                // The old rows are destroyed before new ones are built, so repeated rebuilds do
                // not stack rows.
                foreach (GameObject row in rows)
                    Destroy(row);

                List<SkillLine> lines = SkillLine.FromExtras(extras);
                // The returned rows are kept so the next rebuild can remove exactly these.
                rows = SkillLines.Build(panel, lines, bodyColor, hoverText, requiredTopLayer);

                // An empty tab says so rather than looking broken.
                if (intro)
                {
                    // The intro row doubles as the empty-state message when there are no lines.
                    intro.SetText(Language.GetString(lines.Count > 0 ? "SUBSKILLSDISPLAY_EXTRA_INTRO" : "SUBSKILLSDISPLAY_EXTRA_NONE"), true);
                    // New rows are appended after it, so it is moved back to the top.
                    intro.transform.SetAsFirstSibling();
                }
            }
        }
    }
}
