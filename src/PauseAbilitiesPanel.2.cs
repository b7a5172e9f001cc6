using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.UI;
using RoR2.Skills;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace SubSkillsDisplay {
    /// <summary>
    /// An Abilities button on the pause menu, after the Inventory button, that opens a panel showing the
    /// local player's skills, including those other mods add, styled like character select.
    /// </summary>
    static class PauseAbilitiesPanel {
        const string CharacterSelectAddress = "RoR2/Base/UI/CharacterSelectUIMain.prefab";
        const string PanelName = "SubSkillsDisplayAbilitiesPanel";
        const float ColumnWidth = 640f;
        const float HoverBoxWidth = 520f;
        const float BackButtonWidth = 320f;
        const float BackButtonHeight = 48f;
        const int LayerPriority = 1005;

        static CharacterSelectController template;
        static UILayer layer;

        internal static void Init() {
            // Awake runs once per pause screen, so each screen gets exactly one Abilities button.
            On.RoR2.UI.PauseScreenController.Awake += (orig, self) => {
                orig(self);
                AddButton(self);
            };

            // The Abilities button only shows while a run is going and the player has a master.
            On.RoR2.UI.PauseScreenController.OnEnable += (orig, self) => {
                orig(self);
                AbilitiesButton ours = self.GetComponent<AbilitiesButton>();
                if (ours && ours.buttonObject) {
                    ours.buttonObject.SetActive(Run.instance && Run.instance.isRunning && self.localUser?.cachedMaster);
                }
            };
        }

        static void AddButton(PauseScreenController controller) {
            GameObject inventoryButton = controller.inventoryButtonObject;
            if (!inventoryButton) {
                Log.Warning("The pause menu has no Inventory button to put Abilities after; skipping it.");
                return;
            }

            // The tokens are registered before the button's label token is set, so the label
            // resolves on first show.
            ModTokens.Register();

            // Cloning the Inventory button keeps its look, layout and navigation; the sibling
            // index of Inventory plus one puts the clone right after it.
            GameObject button = UnityEngine.Object.Instantiate(inventoryButton, inventoryButton.transform.parent, false);
            button.name = "GenericMenuButton (Abilities)";
            button.transform.SetSiblingIndex(inventoryButton.transform.GetSiblingIndex() + 1);

            MPButton mpButton = button.GetComponent<MPButton>();
            // A fresh click event drops the listeners copied from the Inventory button, so a click
            // opens only the Abilities panel.
            mpButton.onClick = new Button.ButtonClickedEvent();
            mpButton.onClick.AddListener(() => Open(controller));

            LanguageTextMeshController language = button.GetComponent<LanguageTextMeshController>();
            if (language) {
                language.token = "SUBSKILLSDISPLAY_PAUSE_ABILITIES";
            }

            // The button is kept on the controller so the OnEnable hook and AddBackButton can find
            // it again.
            AbilitiesButton data = controller.gameObject.AddComponent<AbilitiesButton>();
            data.buttonObject = button;
        }

        static void Open(PauseScreenController controller) {
            LocalUser user = controller.localUser;
            CharacterMaster master = user?.cachedMaster;
            if (!master) {
                return;
            }

            CharacterBody body = master.GetBody();
            // Stays null when there is a live body; it is set only when a loadout has to be
            // borrowed, and the finally block returns it.
            Loadout referenceLoadout = null;
            SurvivorLoadout survivor;
            BodyIndex bodyIndex;
            if (body) {
                survivor = SurvivorLoadout.FromBody(body, user.userProfile);
                bodyIndex = body.bodyIndex;
            } else {
                // With no body, for example while dead, the skills come from the profile's saved
                // loadout for the master's body prefab. A missing prefab gives BodyIndex.None.
                bodyIndex = master.bodyPrefab ? BodyCatalog.FindBodyIndex(master.bodyPrefab) : BodyIndex.None;
                // The loadout comes from a pool and must go back with ReturnInstance, which the
                // finally block does whether or not the panel opens.
                referenceLoadout = Loadout.RequestInstance();
                user.userProfile?.CopyLoadout(referenceLoadout);
                survivor = SurvivorLoadout.FromLoadout(bodyIndex, referenceLoadout, user.userProfile);
            }

            try {
                List<SkillLine> lines = Lines(survivor, ExtraSkillCatalog.For(survivor, false));
                CharacterBody bodyPrefab = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
                string name = bodyPrefab ? Language.GetString(bodyPrefab.baseNameToken) : string.Empty;
                Color color = bodyPrefab ? bodyPrefab.bodyColor : Color.white;

                GameObject panel = Build(controller, name, color, lines);
                if (!panel) {
                    return;
                }

                // The panel replaces any open submenu in the pause screen's submenu slot, and the
                // main pause panels are hidden while it shows.
                UnityEngine.Object.Destroy(controller.submenuObject);
                controller.submenuObject = panel;
                controller.pausePanel.gameObject.SetActive(false);
                controller.gameMenuPanel.gameObject.SetActive(true);
                controller.mainPanel.gameObject.SetActive(false);
                panel.SetActive(true);

                UILayerKey layerKey = panel.GetComponent<UILayerKey>();
                // The layer key may have no event system yet. It is taken from the panel's locator
                // so the layer can track which player's UI it belongs to.
                if (!layerKey._eventSystem) {
                    layerKey._eventSystem = panel.GetComponent<MPEventSystemLocator>().eventSystem;
                }
            } catch (Exception ex) {
                Log.Error($"Could not open the Abilities panel: {ex}");
                // A failure partway through can leave a half-built panel under the root. It is
                // removed unless it had already become the current submenu.
                Transform stray = controller.rootPanel.Find(PanelName);
                if (stray && stray.gameObject != controller.submenuObject) {
                    UnityEngine.Object.Destroy(stray.gameObject);
                }
            } finally {
                if (referenceLoadout != null) {
                    Loadout.ReturnInstance(referenceLoadout);
                }
            }
        }

        /// <summary>
        /// An invalid loadout yields no lines. Each slot line holds the selected skill first, then
        /// any mod skills for that slot.
        /// </summary>
        static List<SkillLine> Lines(SurvivorLoadout body, List<ExtraSkill> extras) {
            List<SkillLine> lines = new List<SkillLine>();
            if (!body.IsValid) {
                return lines;
            }

            SkillLine passives = new SkillLine("SUBSKILLSDISPLAY_LINE_PASSIVE");
            // A disabled passive is left out, so bodies without one show no empty entry.
            if (body.skillLocator.passiveSkill.enabled) {
                passives.entries.Add(SkillEntry.Of(body.skillLocator.passiveSkill));
            }
            // Slots that are none of the four main kinds count as passives, unless character
            // select hides them. Slots with no selected skill are dropped.
            passives.entries.AddRange(body.slots
                .Where(slot => !slot.hideInCharacterSelect && body.KindOf(slot) == SkillSlot.None)
                .Select(body.Selected)
                .Where(skill => skill)
                .Select(SkillEntry.Of));
            // A line with no entries is never added, so empty sections don't show.
            if (passives.entries.Count > 0) {
                lines.Add(passives);
            }

            // A line per slot: the selected skill, then the skills mods add to that slot.
            foreach (SkillSlot kind in new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special }) {
                SkillLine line = new SkillLine(SkillLine.TitleFor(kind));
                SkillDef selected = body.Selected(kind);
                if (selected) {
                    line.entries.Add(SkillEntry.Of(selected));
                }
                line.entries.AddRange(extras.Where(extra => extra.slot == kind).Select(SkillEntry.Of));
                if (line.entries.Count > 0) {
                    lines.Add(line);
                }
            }

            // Slotless mod skills come last, after the four slot lines, grouped by their own line
            // keys.
            lines.AddRange(SkillLine.FromExtras(extras.Where(extra => extra.slot == SkillSlot.None)));

            return lines;
        }

        /// <summary>
        /// Returns null when character select's skill strips can't be loaded. The caller then
        /// leaves the pause screen as it was.
        /// </summary>
        static GameObject Build(PauseScreenController controller, string title, Color color, List<SkillLine> lines) {
            CharacterSelectController characterSelect = Template();
            RectTransform skillStripContainer = characterSelect ? characterSelect.skillStripContainer : null;
            if (!skillStripContainer) {
                Log.Warning("Could not load character select's skill strips; the Abilities panel can't be shown.");
                return null;
            }

            GameObject root = new GameObject(PanelName, typeof(RectTransform));
            // The root stays inactive while it is built, and Open activates it only after it
            // becomes the submenu.
            root.SetActive(false);
            root.transform.SetParent(controller.rootPanel, false);

            RectTransform rootRect = (RectTransform)root.transform;
            rootRect.pivot = rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.anchoredPosition = Vector2.zero;

            // The panel's background is the one behind character select's name box.
            Transform namePanel = characterSelect.survivorName ? characterSelect.survivorName.transform.parent : null;
            Image namePanelImage = namePanel && namePanel.parent ? namePanel.parent.GetComponent<Image>() : null;
            if (namePanelImage) {
                Image panelImage = root.AddComponent<Image>();
                panelImage.sprite = namePanelImage.sprite;
                panelImage.type = namePanelImage.type;
                panelImage.color = namePanelImage.color;
                panelImage.material = namePanelImage.material;
                panelImage.pixelsPerUnitMultiplier = namePanelImage.pixelsPerUnitMultiplier;
            }

            VerticalLayoutGroup layout = root.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(6, 6, 6, 6);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            ContentSizeFitter fitter = root.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            UILayerKey layerKey = root.AddComponent<UILayerKey>();
            // All panels share one layer, created once in Layer().
            layerKey.layer = Layer();
            layerKey.onBeginRepresentTopLayer = new UnityEngine.Events.UnityEvent();
            layerKey.onEndRepresentTopLayer = new UnityEngine.Events.UnityEvent();

            HGGamepadInputEvent backInput = root.AddComponent<HGGamepadInputEvent>();
            backInput.actionName = "UICancel";
            backInput.requiredTopLayer = layerKey;
            backInput.enabledObjectsIfActive = Array.Empty<GameObject>();
            backInput.actionEvent = new UnityEngine.Events.UnityEvent();
            // The cancel action destroys the panel, just as the Back button does.
            backInput.actionEvent.AddListener(() => UnityEngine.Object.Destroy(root));

            // A copy of the name box, showing the body's name in its colour.
            if (namePanel) {
                GameObject namePanelCopy = UnityEngine.Object.Instantiate(namePanel.gameObject, root.transform, false);
                // The name text is found in the copy by its place in the original name box.
                TMP_Text nameText = UiHierarchy.Counterpart<TMP_Text>(namePanel, namePanelCopy.transform, characterSelect.survivorName);
                if (nameText) {
                    nameText.SetText(title, true);
                    nameText.color = color;
                }
            }

            // The column is a copy of character select's skill strip container.
            GameObject skillLines = UnityEngine.Object.Instantiate(skillStripContainer.gameObject, root.transform, false);
            skillLines.name = "SkillLines";
            VerticalLayoutGroup columnLayout = skillLines.GetComponent<VerticalLayoutGroup>();
            if (columnLayout) {
                columnLayout.childControlHeight = true;
                columnLayout.childForceExpandHeight = false;
            }

            // The copied skill strip gives the hover text box and the description style for the intro.
            GameObject skillStrip = UiHierarchy.Counterpart(skillStripContainer, skillLines.transform, characterSelect.skillStripPrefab);
            HGButton stripButton = skillStrip ? skillStrip.GetComponent<HGButton>() : null;
            TMP_Text descriptionText = skillStrip ? skillStrip.transform.Find("Inner/SkillDescriptionPanel/SkillDescription")?.GetComponent<TMP_Text>() : null;
            if (descriptionText) {
                UiHierarchy.AddText(descriptionText, root.transform, "Intro", ColumnWidth).SetText(Language.GetString("SUBSKILLSDISPLAY_PAUSE_INTRO"), true);
                // The intro is added after the column, so the column is moved last to sit below
                // the intro.
                skillLines.transform.SetAsLastSibling();
            }

            LanguageTextMeshController hoverText = stripButton ? stripButton.hoverLanguageTextMeshController : null;
            SkillLines.Build((RectTransform)skillLines.transform, lines, color, hoverText, layerKey);

            // The column is sized to fit its rows.
            float padding = columnLayout ? columnLayout.padding.vertical : 0f;
            float spacing = columnLayout ? columnLayout.spacing : 0f;
            LayoutElement columnElement = LayoutElementOf(skillLines);
            columnElement.minWidth = columnElement.preferredWidth = ColumnWidth;
            columnElement.minHeight = columnElement.preferredHeight = padding
                + Mathf.Max(1, lines.Count) * SkillLines.LineHeight
                + Mathf.Max(0, lines.Count - 1) * spacing;

            // The hover text box is the column's child that holds the hover text.
            Transform hoverBox = hoverText ? hoverText.transform : null;
            while (hoverBox && hoverBox.parent != skillLines.transform) {
                hoverBox = hoverBox.parent;
            }
            if (hoverBox is RectTransform hoverRect) {
                hoverRect.sizeDelta = new Vector2(HoverBoxWidth, hoverRect.sizeDelta.y);
            }

            AddBackButton(controller, root);

            // MP buttons only respond to the player on their own UI layer.
            foreach (MPButton button in root.GetComponentsInChildren<MPButton>(true)) {
                button.requiredTopLayer = layerKey;
            }

            return root;
        }

        /// <summary>
        /// A row of its own below the column with a Back button, cloned from the Abilities button,
        /// that closes the panel.
        /// </summary>
        static void AddBackButton(PauseScreenController controller, GameObject root) {
            AbilitiesButton data = controller.GetComponent<AbilitiesButton>();
            if (!data || !data.buttonObject) {
                return;
            }

            GameObject row = new GameObject("BackRow", typeof(RectTransform));
            row.transform.SetParent(root.transform, false);
            HorizontalLayoutGroup rowLayout = row.AddComponent<HorizontalLayoutGroup>();
            rowLayout.childAlignment = TextAnchor.MiddleCenter;
            rowLayout.childControlWidth = true;
            rowLayout.childControlHeight = true;
            rowLayout.childForceExpandWidth = false;
            rowLayout.childForceExpandHeight = false;

            // The Back button is cloned from the Abilities button, which already has its own click
            // event and label.
            GameObject backButton = UnityEngine.Object.Instantiate(data.buttonObject, row.transform, false);
            backButton.name = "GenericMenuButton (Back)";
            backButton.SetActive(true);
            LayoutElement backElement = LayoutElementOf(backButton);
            backElement.preferredWidth = BackButtonWidth;
            backElement.preferredHeight = BackButtonHeight;

            MPButton mpButton = backButton.GetComponent<MPButton>();
            mpButton.onClick = new Button.ButtonClickedEvent();
            // The fresh click event drops the Abilities click copied with the button.
            mpButton.onClick.AddListener(() => UnityEngine.Object.Destroy(root));
            // The Back button is the fallback selection when nothing else is selected, such as
            // with a gamepad.
            mpButton.defaultFallbackButton = true;

            LanguageTextMeshController language = backButton.GetComponent<LanguageTextMeshController>();
            if (language) {
                language.token = "SUBMENU_BACK";
            }
        }

        static LayoutElement LayoutElementOf(GameObject gameObject) {
            LayoutElement element = gameObject.GetComponent<LayoutElement>();
            return element ? element : gameObject.AddComponent<LayoutElement>();
        }

        /// <summary>
        /// The prefab is loaded once and cached. WaitForCompletion blocks until the asset is
        /// loaded.
        /// </summary>
        static CharacterSelectController Template() {
            if (template) {
                return template;
            }

            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(CharacterSelectAddress);
            GameObject prefab = handle.WaitForCompletion();
            template = prefab ? prefab.GetComponent<CharacterSelectController>() : null;
            if (!template) {
                Log.Error($"Could not load {CharacterSelectAddress} ({handle.Status}): {handle.OperationException?.Message ?? "no character select controller on it"}");
            }
            return template;
        }

        static UILayer Layer() {
            if (!layer) {
                layer = ScriptableObject.CreateInstance<UILayer>();
                layer.name = "uilSubSkillsDisplayAbilities";
                layer.priority = LayerPriority;
                // DontUnloadUnusedAsset keeps the layer from being unloaded while no object refers
                // to it, so the cached reference stays valid.
                layer.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            return layer;
        }

        /// <summary>
        /// Hangs the pause screen's own Abilities button off the controller, so the hooks and the
        /// panel can find it again.
        /// </summary>
        class AbilitiesButton : MonoBehaviour {
            internal GameObject buttonObject;
        }
    }
}
