/*
 * Adds an Extra Skills tab to character select by cloning the Skills tab's panel and header button
 * and adding the copy as a new header of the same navigation controller. The Awake hook builds the
 * tab once per controller, and the RebuildLocal hook refreshes it after each base refresh.
 * ExtraSkillsView keeps the references Build hands it. On each rebuild it reads the local user's
 * preferred survivor and saved loadout, turns the extra skills into lines and recreates the row
 * objects. It also adds or removes the header so the tab joins the header cycle only when there
 * are extras, and Update refits the rows after the panel settles at a new size.
 */
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace SubSkillsDisplay
{
    internal static class ExtraSkillsTab
    {
        /// <summary>
        /// Set from Init's argument and cleared after the first dump, so the catalog is logged at
        /// most once per session even though Awake runs each time character select opens.
        /// </summary>
        private static bool logPending;

        internal static void Init(bool logExtraSkills)
        {
            logPending = logExtraSkills;
            On.RoR2.UI.CharacterSelectController.Awake += (orig, self) =>
            {
                // The original Awake runs first so the skill strip container and headers exist
                // before Build clones them.
                orig(self);
                Build(self);

                UserProfile userProfile = LocalUserManager.GetFirstLocalUser()?.userProfile;
                // With no local user or profile yet, logPending stays true and the dump waits for
                // a later Awake.
                if (logPending && userProfile != null)
                {
                    logPending = false;
                    ExtraSkillCatalog.LogAll(userProfile);
                }
            };
            On.RoR2.UI.CharacterSelectController.RebuildLocal += (orig, self, deselectButtons) =>
            {
                // Controllers where Build gave up have no view and are skipped.
                orig(self, deselectButtons);
                var view = self.GetComponent<ExtraSkillsView>();
                if (view) view.Rebuild(self);
            };
        }

        const string HeaderName = "SubSkillsDisplayExtra";

        /// <summary>
        /// Sits on the controller's GameObject next to it; Rebuild replaces lines and bodyColor,
        /// and Update and BuildRows turn them into row objects sized to the panel.
        /// </summary>
        internal class ExtraSkillsView : MonoBehaviour
        {
            private RectTransform panel;

            private TMPro.TMP_Text intro;
            private LanguageTextMeshController hoverText;
            private UILayerKey requiredTopLayer;

            private HGHeaderNavigationController navigation;
            private HGHeaderNavigationController.Header header;
            private MPButton skillsButton;
            private CanvasGroup buttonGroup;

            private List<SkillLine> lines;
            private Color bodyColor;
            /// <summary>
            /// fittedTo is the panel size the rows were last built for; lastSize is the size seen
            /// on the previous frame.
            /// </summary>
            private Vector2 fittedTo;
            private Vector2 lastSize;

            /// <summary>
            /// Must run right after AddComponent, since Rebuild, Update and BuildRows dereference
            /// panel, navigation and buttonGroup.
            /// </summary>
            internal void Init(RectTransform panel, TMPro.TMP_Text intro, LanguageTextMeshController hoverText,
                UILayerKey requiredTopLayer, HGHeaderNavigationController navigation, HGHeaderNavigationController.Header header,
                MPButton skillsButton, CanvasGroup buttonGroup)
            {
                this.panel = panel;
                this.intro = intro;
                this.hoverText = hoverText;
                this.requiredTopLayer = requiredTopLayer;
                this.navigation = navigation;
                this.header = header;
                this.skillsButton = skillsButton;
                this.buttonGroup = buttonGroup;
            }

            internal void Rebuild(CharacterSelectController controller)
            {
                // Reset first so a missing, locked or unset survivor yields no rows and a dimmed
                // tab rather than the previous survivor's content.
                lines = new List<SkillLine>();
                bodyColor = Color.gray;

                LocalUser localUser = controller.localUser;
                NetworkUser user = localUser?.currentNetworkUser;
                SurvivorDef survivorDef = user ? user.GetSurvivorPreference() : null;
                if (survivorDef && localUser.userProfile != null && SurvivorCatalog.SurvivorIsUnlockedOnThisClient(survivorDef.survivorIndex))
                {
                    BodyIndex bodyIndex = SurvivorCatalog.GetBodyIndexFromSurvivorIndex(survivorDef.survivorIndex);
                    CharacterBody bodyPrefab = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
                    if (bodyPrefab) bodyColor = bodyPrefab.bodyColor;

                    // The loadout is borrowed from a pool; the finally returns it even if copying
                    // or building the lines throws.
                    Loadout profileLoadout = Loadout.RequestInstance();
                    try
                    {
                        localUser.userProfile.CopyLoadout(profileLoadout);

                        SurvivorLoadout loadout = SurvivorLoadout.FromLoadout(bodyIndex, profileLoadout, localUser.userProfile);
                        lines = SkillLine.FromExtras(loadout, ExtraSkillCatalog.For(loadout, includeOtherLoadouts: true));
                    }
                    finally
                    {
                        Loadout.ReturnInstance(profileLoadout);
                    }
                }

                if (intro) intro.SetText(Language.GetString(ModTokens.ExtraIntro), true);

                BuildRows();

                bool hasExtras = lines.Count > 0;
                // With no extras the button stays in place but is dimmed to half alpha and ignores
                // clicks.
                buttonGroup.interactable = hasExtras;
                buttonGroup.alpha = hasExtras ? 1f : 0.5f;

                // -1 when an earlier rebuild removed this tab from the header list.
                int added = navigation.headers.FindIndex(candidate => candidate.headerButton == header.headerButton);
                // Re-added only while its button object is active, so a button that is switched
                // off is not put back into the header cycle.
                if (hasExtras && added < 0 && header.headerButton.gameObject.activeSelf)
                {
                    navigation.headers.Add(header);
                }
                else if (!hasExtras && added >= 0)
                {
                    // When the shown tab is the one being removed, Skills is chosen first so the
                    // controller does not keep showing a header that is gone.
                    if (navigation.currentHeaderIndex == added) navigation.ChooseHeaderByButton(skillsButton);
                    navigation.headers.RemoveAt(added);
                    // Removal shifts later headers down by one; with the tab at 2 and header 4
                    // current, the index becomes 3 so the same header stays selected.
                    if (navigation.currentHeaderIndex > added) navigation.currentHeaderIndex--;
                }
            }

            void Update()
            {
                Vector2 size = panel.rect.size;
                // Rows rebuild only once the size is the same on two frames in a row and differs
                // from the fitted one; sizes 100, 200, 200 rebuild on the third frame, not every
                // frame of a resize. A null lines means Rebuild has not run yet.
                if (lines != null && size == lastSize && size != fittedTo) BuildRows();
                lastSize = size;
            }

            List<GameObject> rows = new List<GameObject>();

            void BuildRows()
            {
                // Rows are destroyed and replaced by the list SkillLines.Build returns for the
                // current size.
                foreach (GameObject row in rows) Destroy(row);

                fittedTo = panel.rect.size;
                rows = SkillLines.Build(panel, lines, bodyColor, hoverText, requiredTopLayer, TileFor(fittedTo));

                // The intro line goes back on top.
                if (intro) intro.transform.SetAsFirstSibling();
            }

            // The tile size is fitted to the space the panel leaves for the rows.
            float TileFor(Vector2 size)
            {
                // Before layout the rect can be empty, and the full tile is used then.
                if (size.x <= 0 || size.y <= 0) return SkillLines.Tile;

                VerticalLayoutGroup group = panel.GetComponent<VerticalLayoutGroup>();
                // Padding comes off the rect; a 400 wide panel with 10 on each side leaves 380.
                float width = size.x - (group ? group.padding.horizontal : 0);
                float height = size.y - (group ? group.padding.vertical : 0);
                float spacing = group ? group.spacing : 0f;

                // The intro's height at that width, plus one spacing gap, is taken from the height
                // left for the rows.
                if (intro) height -= intro.GetPreferredValues(intro.text, width, 0).y + spacing;

                return SkillLines.FitTile(lines, width, height, spacing);
            }
        }

        /// <summary>
        /// Searches inactive children too, taking the first navigation controller that has a header
        /// whose root is the skill strip container.
        /// </summary>
        private static void Build(CharacterSelectController controller)
        {
            RectTransform skillPanel = controller.skillStripContainer;

            HGHeaderNavigationController navigation = null;
            int sourceHeader = -1;
            if (skillPanel)
            {
                foreach (HGHeaderNavigationController candidate in controller.GetComponentsInChildren<HGHeaderNavigationController>(true))
                {
                    sourceHeader = candidate.headers.FindIndex(header => header.headerRoot == skillPanel.gameObject);
                    if (sourceHeader >= 0)
                    {
                        navigation = candidate;
                        break;
                    }
                }
            }
            // Without that header nothing is created and no view is added, so the RebuildLocal
            // hook does nothing for this controller.
            if (!navigation)
            {
                Log.Warning("Character select has no Skills tab to model the Extra Skills tab on; skipping it.");
                return;
            }

            ModTokens.Register();

            HGHeaderNavigationController.Header source = navigation.headers[sourceHeader];

            // Placed after the Loadout tab button, or after the last one
            int loadoutHeader = navigation.headers.FindIndex(header => header.headerRoot && header.headerRoot.GetComponent<LoadoutPanelController>());
            // The new button goes after the header whose root has a LoadoutPanelController, or
            // after the last header when none does.
            MPButton lastButton = navigation.headers[loadoutHeader >= 0 ? loadoutHeader : navigation.headers.Count - 1].headerButton;

            // The clone sits under the Skills panel's parent, so it takes the same place and
            // layout when shown.
            GameObject panelObject = UnityEngine.Object.Instantiate(skillPanel.gameObject, skillPanel.parent, false);
            panelObject.name = "ExtraSkillPanel";
            panelObject.SetActive(false); // Only shown when selected

            VerticalLayoutGroup layoutGroup = panelObject.GetComponent<VerticalLayoutGroup>();
            if (layoutGroup)
            {
                // Children get their preferred height instead of being stretched to fill the
                // panel.
                layoutGroup.childControlHeight = true;
                layoutGroup.childForceExpandHeight = false;
            }

            GameObject basePrefabGameObject = UiHierarchy.Counterpart(skillPanel, panelObject.transform, controller.skillStripPrefab);
            // Its description text and button settings are the templates for the intro line and
            // for the rows' hover text; when it is not found, the intro, hover controller and top
            // layer are all null.
            HGButton basePrefab = basePrefabGameObject ? basePrefabGameObject.GetComponent<HGButton>() : null;

            TMPro.TMP_Text description = basePrefabGameObject ? basePrefabGameObject.transform.Find("Inner/SkillDescriptionPanel/SkillDescription")?.GetComponent<TMPro.TMP_Text>() : null;
            TMPro.TMP_Text intro = description ? UiHierarchy.AddText(description, panelObject.transform, "Intro") : null;
            if (intro) intro.transform.SetAsFirstSibling();

            // Copy of the Skills tab button
            MPButton skillsButton = source.headerButton;

            GameObject tabButton = UnityEngine.Object.Instantiate(skillsButton.gameObject, skillsButton.transform.parent, false);
            tabButton.name = "GenericMenuButton (Extra Skills)";
            // Only the sibling order of the buttons changes; the header itself is appended at the
            // end of the header list.
            tabButton.transform.SetSiblingIndex(lastButton.transform.GetSiblingIndex() + 1);

            MPButton button = tabButton.GetComponent<MPButton>();
            // A new event drops the listeners copied from the Skills button, so clicking the copy
            // selects its own header.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => navigation.ChooseHeaderByButton(button));

            LanguageTextMeshController label = tabButton.GetComponent<LanguageTextMeshController>();
            if (label) label.token = ModTokens.ExtraTab;

            // The cloned button's images and texts join the controller's tint arrays so they take
            // the survivor color like the Skills button.
            controller.primaryColorImages = WithCopies(controller.primaryColorImages, skillsButton.transform, tabButton.transform);
            controller.primaryColorTexts = WithCopies(controller.primaryColorTexts, skillsButton.transform, tabButton.transform);

            HGHeaderNavigationController.Header header = new()
            {
                headerButton = button,
                headerName = HeaderName,
                tmpHeaderText = UiHierarchy.Counterpart(skillsButton.transform, tabButton.transform, source.tmpHeaderText),
                headerRoot = panelObject,
                AreConsolePlatformsSupported = source.AreConsolePlatformsSupported,
                isPrimaryPlayerOnly = source.isPrimaryPlayerOnly
            };
            navigation.headers.Add(header);

            // A CanvasGroup lets Rebuild dim and disable the button and its children together.
            CanvasGroup buttonGroup = tabButton.AddComponent<CanvasGroup>();

            controller.gameObject.AddComponent<ExtraSkillsView>().Init(panelObject.transform as RectTransform, intro,
                basePrefab ? basePrefab.hoverLanguageTextMeshController : null,
                basePrefab ? basePrefab.requiredTopLayer : null,
                navigation, header, skillsButton, buttonGroup);

            Log.Info("Added the Extra Skills tab to character select.");
        }

        /// <summary>
        /// Returns a new array holding every original element and, for each one under original, its
        /// counterpart under copy; a null array stays null.
        /// </summary>
        private static T[] WithCopies<T>(T[] painted, Transform original, Transform copy) where T : Component
        {
            if (painted == null) return null;

            List<T> colored = new List<T>(painted);
            foreach (T element in painted)
            {
                T counterpart = element is Component ? element.transform.IsChildOf(original) ? UiHierarchy.Counterpart(original, copy, element) : null : null;
                if (counterpart) colored.Add(counterpart);
            }
            return colored.ToArray();
        }
    }
}
