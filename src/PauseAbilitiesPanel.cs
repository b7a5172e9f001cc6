namespace SubSkillsDisplay {
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
///     Adds an "Abilities" entry to the pause menu that opens a panel with the local player's skills: the passive, the
///     four slots and the extra skills that replace or add to them, laid out and named the way character select shows
///     them. The panel lives on the pause menu's root panel. Its layout is copied at runtime from the base game's
///     character select prefab (nothing of it is shipped).
/// </summary>
internal static class PauseAbilitiesPanel {
    // The character select screen's root panel — its skill strips are the template the panel copies.
    const string CharacterSelectAddress = "RoR2/Base/UI/CharacterSelectUIMain.prefab";

    const string PanelName = "SubSkillsDisplayAbilitiesPanel";

    const float ColumnWidth = 640f;
    // The most height the skill lines get before a new column is started (see SkillLines.FitTile).
    const float MaxLinesHeight = 700f;

    // Width of the hover box the skills' descriptions are shown in.
    const float HoverBoxWidth = 520f;
    // The back button under the panel.
    const float BackButtonWidth = 320f;
    const float BackButtonHeight = 48f;

    const int LayerPriority = 1005;

    static CharacterSelectController? template;

    static UILayer? layer;

    internal static void Init() {
        On.RoR2.UI.PauseScreenController.Awake += (orig, self) => {
            // The original Awake runs first so that the Inventory button this copies already
            // exists.
            orig(self);
            AddButton(self);
        };

        // The button's visibility is settled each time the menu is shown: only while a run is going and the local player
        // has a master.
        On.RoR2.UI.PauseScreenController.OnEnable += (orig, self) => {
            orig(self);
            // The component is only there when AddButton found an Inventory button to copy.
            AbilitiesButton button = self.GetComponent<AbilitiesButton>();
            if (button && button.buttonObject) {
                // Checked on every show, since the same pause menu can be opened both with and
                // without a run or a master.
                button.buttonObject.SetActive(Run.instance && Run.instance.isRunning && self.localUser?.cachedMaster);
            }
        };
    }

    /// <summary>
    ///     Puts an "Abilities" button after the Inventory one, as a copy of the Inventory button.
    /// </summary>
    static void AddButton(PauseScreenController controller) {
        GameObject? inventoryButtonObject = controller.inventoryButtonObject;
        if (!inventoryButtonObject) {
            Log.Warning("The pause menu has no Inventory button to put Abilities after; skipping it.");
            return;
        }

        // The button's token only resolves once the strings are registered.
        ModTokens.Register();

        GameObject copy = UnityEngine.Object.Instantiate(inventoryButtonObject, inventoryButtonObject.transform.parent, false);
        copy.name = "GenericMenuButton (Abilities)";
        // One past the Inventory button's index puts the copy directly after it in the menu.
        copy.transform.SetSiblingIndex(inventoryButtonObject.transform.GetSiblingIndex() + 1);

        MPButton button = copy.GetComponent<MPButton>();
        // Replacing the event drops any listeners that came with the copied Inventory button, so a
        // click only opens the Abilities panel.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Open(controller));

        LanguageTextMeshController? label = copy.GetComponent<LanguageTextMeshController>();
        if (label) {
            label.token = ModTokens.PauseAbilities;
        }

        // The marker lets OnEnable and AddBackButton find the copy later. A pause menu without an
        // Inventory button gets no marker, so both of them do nothing.
        controller.gameObject.AddComponent<AbilitiesButton>().buttonObject = copy;
    }

    static void Open(PauseScreenController controller) {
        LocalUser? user = controller.localUser;
        CharacterMaster? master = user?.cachedMaster;
        if (!master) {
            return;
        }

        CharacterBody? body = master.GetBody();
        // Pooled instance; the finally block returns it whether or not the panel opens.
        Loadout? scratchLoadout = null; // only needed when there's no body to read the skills from

        SurvivorLoadout loadout;
        BodyIndex bodyIndex;
        if (body) {
            loadout = SurvivorLoadout.FromBody(body, user.userProfile);
            bodyIndex = body.bodyIndex;
        } else {
            // A master without a body prefab gives BodyIndex.None, so the panel has an empty name
            // and a white colour.
            bodyIndex = master.bodyPrefab ? BodyCatalog.FindBodyIndex(master.bodyPrefab) : BodyIndex.None;

            // The pause menu can be opened before the body has spawned; the skills then come from the user's loadout.
            scratchLoadout = Loadout.RequestInstance();
            // With no profile the requested loadout is used as it comes.
            user.userProfile?.CopyLoadout(scratchLoadout);
            loadout = SurvivorLoadout.FromLoadout(bodyIndex, scratchLoadout, user.userProfile);
        }

        try {
            List<SkillLine> lines = Lines(loadout, ExtraSkillCatalog.For(loadout, false));
            CharacterBody? characterBody = BodyCatalog.GetBodyPrefabBodyComponent(bodyIndex);
            string name = characterBody ? Language.GetString(characterBody.baseNameToken) : string.Empty;
            Color color = characterBody ? characterBody.bodyColor : Color.white;

            GameObject? panel = Build(controller, name, color, lines);
            if (!panel) {
                return;
            }

            // Re-opening replaces the previous panel instead of stacking them.
            UnityEngine.Object.Destroy(controller.submenuObject);

            controller.submenuObject = panel;
            // The pause and main panels are hidden so only the new panel shows over the game menu
            // panel.
            controller.pausePanel.gameObject.SetActive(false);
            controller.gameMenuPanel.gameObject.SetActive(true);
            controller.mainPanel.gameObject.SetActive(false);
            panel.SetActive(true);

            // On the first open the layer key may have no event system yet, so it's given the locator's.
            UILayerKey layerKey = panel.GetComponent<UILayerKey>();
            if (!layerKey._eventSystem) {
                layerKey._eventSystem = panel.GetComponent<MPEventSystemLocator>().eventSystem;
            }
        } catch (Exception e) {
            Log.Error($"Could not open the Abilities panel: {e}");
            // Only a panel not yet handed to the controller is removed; one already set as
            // submenuObject stays with the controller.
            Transform? orphan = controller.rootPanel.Find(PanelName);
            if (orphan && orphan.gameObject != controller.submenuObject) { UnityEngine.Object.Destroy(orphan.gameObject); }
        } finally {
            if (scratchLoadout != null) {
                Loadout.ReturnInstance(scratchLoadout);
            }
        }
    }

    /// <summary>
    ///     The rows the panel shows: the passive, the four slot lines (the extras of a slot, or else the slot's own
    ///     choice), and the lines of the extras that belong to no slot.
    /// </summary>
    static List<SkillLine> Lines(SurvivorLoadout body, List<ExtraSkill> extras) {
        List<SkillLine> lines = new();
        // An invalid loadout yields no lines, and the panel shows only its header and the back
        // button.
        if (!body.IsValid) {
            return lines;
        }

        // The passive is only shown when it's enabled, together with the choices of the visible generic slots, so a body
        // without one doesn't get an empty row.
        List<SkillEntry> passives = new();
        if (body.skillLocator.passiveSkill.enabled) {
            passives.Add(SkillEntry.Of(body.skillLocator.passiveSkill));
        }
        passives.AddRange(body.slots
            .Where(slot => !slot.hideInCharacterSelect && body.KindOf(slot) == SkillSlot.None) // generic slots have no line
            .Select(body.Selected)
            .Where(skill => skill)
            .Select(SkillEntry.Of));
        if (passives.Count > 0) {
            SkillLine passiveLine = new(ModTokens.PassiveLine);
            passiveLine.rows.Add(passives);
            lines.Add(passiveLine);
        }

        foreach (SkillSlot kind in new[] { SkillSlot.Primary, SkillSlot.Secondary, SkillSlot.Utility, SkillSlot.Special }) {
            SkillLine line = new(SkillLine.TitleFor(kind));
            line.AddTurningInto(body, kind, extras.Where(extra => extra.slot == kind));

            SkillDef? choice = body.Selected(kind);
            // The slot's own choice is shown alone only when no extras gave the slot a row.
            // Otherwise it already sits at the head of a chain.
            if (line.rows.Count == 0 && choice) {
                line.rows.Add(new List<SkillEntry> { SkillEntry.Of(choice) });
            }

            // A slot with no extras and no chosen skill gets no line.
            if (line.rows.Count > 0) {
                lines.Add(line);
            }
        }

        // Extras with no slot come after the four slot lines, grouped by their line key.
        lines.AddRange(SkillLine.FromExtras(body, extras.Where(extra => extra.slot == SkillSlot.None)));

        return lines;
    }

    /// <summary>
    ///     Builds the panel: the character's name over a copy of character select's skill strips, one per line, centred
    ///     on the root panel.
    /// </summary>
    static GameObject? Build(PauseScreenController controller, string title, Color color, List<SkillLine> lines) {
        CharacterSelectController? prefabController = Template();
        RectTransform? strips = prefabController ? prefabController.skillStripContainer : null;
        if (!strips) {
            Log.Warning("Could not load character select's skill strips; the Abilities panel can't be shown.");
            return null;
        }

        // The root stays inactive while it is built, so the components added below get their Awake
        // and OnEnable only after their fields are set, when the panel is shown.
        GameObject root = new(PanelName, typeof(RectTransform));
        root.SetActive(false);
        root.transform.SetParent(controller.rootPanel, false);

        // Centred on the screen.
        RectTransform panel = (RectTransform)root.transform;
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
        panel.anchoredPosition = Vector2.zero;

        // The background is a copy of the one behind character select's survivor name.
        Transform? anchor = prefabController.survivorName ? prefabController.survivorName.transform.parent : null;
        Image? anchorBackground = anchor && anchor.parent ? anchor.parent.GetComponent<Image>() : null;
        if (anchorBackground) {
            Image background = root.AddComponent<Image>();
            background.sprite = anchorBackground.sprite;
            background.type = anchorBackground.type;
            background.color = anchorBackground.color;
            background.material = anchorBackground.material;
            background.pixelsPerUnitMultiplier = anchorBackground.pixelsPerUnitMultiplier;
        }

        VerticalLayoutGroup column = root.AddComponent<VerticalLayoutGroup>();
        column.padding = new RectOffset(6, 6, 6, 6);
        column.spacing = 6f;
        column.childAlignment = TextAnchor.UpperCenter;
        column.childControlWidth = true;
        column.childControlHeight = true;
        column.childForceExpandWidth = true;
        column.childForceExpandHeight = false;

        ContentSizeFitter fitter = root.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        UILayerKey key = root.AddComponent<UILayerKey>();
        key.layer = Layer();
        key.onBeginRepresentTopLayer = new UnityEvent();
        key.onEndRepresentTopLayer = new UnityEvent();

        // Cancel (ESC, or B on a gamepad) takes the panel off the screen; the button under it does too.
        HGGamepadInputEvent cancel = root.AddComponent<HGGamepadInputEvent>();
        cancel.actionName = "UICancel";
        cancel.requiredTopLayer = key;
        // An empty array, so nothing is toggled with the panel.
        cancel.enabledObjectsIfActive = Array.Empty<GameObject>();
        cancel.actionEvent = new UnityEvent();
        cancel.actionEvent.AddListener(() => UnityEngine.Object.Destroy(root));

        if (anchor) {
            Transform header = UnityEngine.Object.Instantiate(anchor.gameObject, root.transform, false).transform;
            TMP_Text? name = UiHierarchy.Counterpart<TMP_Text>(anchor, header, prefabController.survivorName);
            if (name) {
                name.SetText(title, true);
                name.color = color;
            }
        }

        GameObject strip = UnityEngine.Object.Instantiate(strips.gameObject, root.transform, false);
        strip.name = "SkillLines";
        VerticalLayoutGroup? stripLayout = strip.GetComponent<VerticalLayoutGroup>();
        if (stripLayout) {
            // The strips each have a fixed height, so they never need to grow to fill the column.
            stripLayout.childControlHeight = true;
            stripLayout.childForceExpandHeight = false;
        }

        // An intro text styled like a skill strip's description, above the strips.
        GameObject? skillStrip = UiHierarchy.Counterpart(strips, strip.transform, prefabController.skillStripPrefab);
        HGButton? skillButton = skillStrip ? skillStrip.GetComponent<HGButton>() : null;
        TMP_Text? description = skillStrip ? skillStrip.transform.Find("Inner/SkillDescriptionPanel/SkillDescription")?.GetComponent<TMP_Text>() : null;
        if (description) {
            UiHierarchy.AddText(description, root.transform, "Intro", ColumnWidth).SetText(Language.GetString(ModTokens.PauseIntro), true);
            // The intro was added after the strips, so moving the strips last puts the intro above
            // them.
            strip.transform.SetAsLastSibling();
        }

        // The tiles are sized to fit the lines within the column's width and the maximum height, and the strips are at
        // least a fixed minimum height.
        float spacing = stripLayout ? stripLayout.spacing : 0f;
        // Tiles get the column width less the strips' horizontal padding. For example, 640 with 10
        // on each side leaves 620.
        float tileHeight = SkillLines.FitTile(lines, ColumnWidth - (stripLayout ? stripLayout.padding.horizontal : 0f),
            MaxLinesHeight, spacing);

        // Instantiate points references inside the copied hierarchy at their copies, so this hover
        // text belongs to the panel's strips and not to the prefab.
        LanguageTextMeshController? hoverText = skillButton ? skillButton.hoverLanguageTextMeshController : null;
        SkillLines.Build((RectTransform)strip.transform, lines, color, hoverText, key, tileHeight);

        float padding = stripLayout ? stripLayout.padding.vertical : 0f;
        LayoutElement ruler = LayoutElementOf(strip);
        ruler.minWidth = ruler.preferredWidth = ColumnWidth;
        ruler.minHeight = ruler.preferredHeight = padding + Mathf.Max(SkillLines.Tile, SkillLines.Height(lines, tileHeight, spacing));

        // Widens the hover box: the hover text's ancestor that sits directly in the strips.
        Transform? hover = hoverText ? hoverText.transform : null;
        // This climbs to the hover text's ancestor that is a direct child of the strips. If there
        // is no such ancestor, hover ends as null and the box keeps its width.
        while (hover && hover.parent != strip.transform) {
            hover = hover.parent;
        }

        if (hover is RectTransform hoverChild) {
            hoverChild.sizeDelta = new Vector2(HoverBoxWidth, hoverChild.sizeDelta.y);
        }

        // The back button is added before the loop below, so it also only answers while the
        // panel's layer is on top.
        AddBackButton(controller, root);

        // Every button inside the panel answers only while the panel's layer is on top.
        foreach (MPButton inner in root.GetComponentsInChildren<MPButton>(true)) {
            inner.requiredTopLayer = key;
        }

        return root;
    }

    /// <summary>
    ///     A "Back" button under the panel, a copy of the Abilities button, that closes the panel.
    /// </summary>
    static void AddBackButton(PauseScreenController controller, GameObject panel) {
        AbilitiesButton? abilities = controller.GetComponent<AbilitiesButton>();
        if (!abilities || !abilities.buttonObject) {
            return;
        }

        GameObject row = new("BackRow", typeof(RectTransform));
        row.transform.SetParent(panel.transform, false);
        HorizontalLayoutGroup group = row.AddComponent<HorizontalLayoutGroup>();
        group.childAlignment = TextAnchor.MiddleCenter;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;

        GameObject button = UnityEngine.Object.Instantiate(abilities.buttonObject, row.transform, false);
        button.name = "GenericMenuButton (Back)";
        // The Abilities button may be hidden at this point, so the copy is made visible.
        button.SetActive(true);

        LayoutElement size = LayoutElementOf(button);
        size.preferredWidth = BackButtonWidth;
        size.preferredHeight = BackButtonHeight;

        MPButton back = button.GetComponent<MPButton>();
        // Replaces the copied event so that this button only closes the panel.
        back.onClick = new Button.ButtonClickedEvent();
        back.onClick.AddListener(() => UnityEngine.Object.Destroy(panel));

        back.defaultFallbackButton = true;

        LanguageTextMeshController? label = button.GetComponent<LanguageTextMeshController>();
        if (label) {
            label.token = ModTokens.Back;
        }
    }

    static LayoutElement LayoutElementOf(GameObject gameObject) {
        LayoutElement? existing = gameObject.GetComponent<LayoutElement>();
        return existing
            ? existing
            : gameObject.AddComponent<LayoutElement>();
    }

    // The character select controller of the "RoR2/Base/UI/CharacterSelectUIMain.prefab" Addressable, loaded once.
    static CharacterSelectController? Template() {
        // Unity's null check also catches a destroyed template, which is then loaded again.
        if (template) {
            return template;
        }

        var request = Addressables.LoadAssetAsync<GameObject>(CharacterSelectAddress);
        // This blocks until the prefab is loaded, so the first open can stall a frame.
        GameObject? prefab = request.WaitForCompletion();
        template = prefab ? prefab.GetComponent<CharacterSelectController>() : null;
        if (!template) {
            // template stays null on failure, so every later open tries again and logs again.
            Log.Error($"Could not load {CharacterSelectAddress} ({request.Status}): {request.OperationException?.Message ?? "no character select controller on it"}");
        }

        return template;
    }

    static UILayer Layer() {
        if (!layer) {
            layer = ScriptableObject.CreateInstance<UILayer>();
            layer.name = "uilSubSkillsDisplayAbilities";
            layer.priority = LayerPriority;
            // Unloading unused assets leaves the layer in place between opens.
            layer.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }

        return layer;
    }

    /// <summary>
    /// Marker holding the Abilities button's object on the pause menu.
    /// </summary>
    class AbilitiesButton : MonoBehaviour {
        internal GameObject buttonObject;
    }
}

readonly struct SkillEntry {
    internal readonly Sprite icon;
    readonly string nameToken;
    readonly string sourceToken;
    readonly string descriptionToken;
    readonly string[] keywordTokens;
    internal readonly bool isArrow;

    SkillEntry(Sprite icon, string nameToken, string sourceToken, string descriptionToken, string[] keywordTokens, bool isArrow = false) {
        this.icon = icon;
        this.nameToken = nameToken;
        this.sourceToken = sourceToken;
        this.descriptionToken = descriptionToken;
        this.keywordTokens = keywordTokens;
        this.isArrow = isArrow;
    }

    /// <summary>
    /// Only isArrow means anything here. Title, Description and HoverText read the null tokens, so
    /// callers check isArrow first.
    /// </summary>
    internal static readonly SkillEntry Arrow = new(null!, null!, null!, null!, null!, isArrow: true);

    /// <summary>
    /// No source token, so Title shows just the name.
    /// </summary>
    internal static SkillEntry Of(SkillDef skill) => new(skill.icon, skill.skillNameToken, null!, skill.skillDescriptionToken, skill.keywordTokens);

    internal static SkillEntry Of(ExtraSkill extra) => new(extra.skill.icon, extra.skill.skillNameToken, extra.sourceToken, extra.descriptionToken, extra.skill.keywordTokens);

    internal static SkillEntry Of(SkillLocator.PassiveSkill passive) => new(passive.icon, passive.skillNameToken, null!,
        passive.skillDescriptionToken, string.IsNullOrEmpty(passive.keywordToken) ? null! : new[] { passive.keywordToken });

    // Keyword titles are dropped from the description, and a description that is wholly in the subdued style is shown
    // without it ("<style=cSub>Kills extend the duration.</style>" → "Kills extend the duration.").
    static readonly System.Text.RegularExpressions.Regex keywordTitle =
        new(@"<style=cKeywordName>.*?</style>", System.Text.RegularExpressions.RegexOptions.Singleline);
    static readonly System.Text.RegularExpressions.Regex subduedBody =
        new(@"^<style=cSub>((?:(?!</style>).)*)</style>$", System.Text.RegularExpressions.RegexOptions.Singleline);

    internal string Title {
        get {
            string name = Language.GetString(nameToken);
            string? source = string.IsNullOrEmpty(sourceToken) ? null : Language.GetString(sourceToken);

            // A source equal to the name isn't repeated. Name "Dash" with source "Boots" gives
            // "Dash (Boots)"; with source "Dash" it gives "Dash".
            return !string.IsNullOrEmpty(source) && source != name
                ? $"{name} ({source})"
                : name;
        }
    }

    internal string Description {
        get {
            // Keyword titles are removed before the subdued check, so a description that is a
            // keyword title plus a subdued body is still shown unstyled.
            string plain = keywordTitle.Replace(Language.GetString(descriptionToken), string.Empty).Trim();
            System.Text.RegularExpressions.Match subdued = subduedBody.Match(plain);
            return subdued.Success ? subdued.Groups[1].Value : plain;
        }
    }

    /// <summary>
    ///     The hover box's text: the skill's name and description in the logbook's hover format, with the colour as its
    ///     background, followed by its keywords' entries.
    /// </summary>
    internal string HoverText(Color color) {
        string plain = Description;

        // A subdued background for the description.
        color.a = 0.2f;
        // The colour goes in as RGBA hex. White at alpha 0.2 becomes "FFFFFF33".
        string description = Language.GetStringFormatted("LOGBOOK_HOVER_DESCRIPTION_FORMAT", Title, plain, ColorUtility.ToHtmlStringRGBA(color));

        string[] keywords = Keywords.For(keywordTokens, plain, nameToken, descriptionToken).Select(Language.GetString).ToArray();
        // Keyword entries follow the description, each after a blank line. With no keywords the
        // description stands alone.
        return keywords.Length == 0 ? description : $"{description}\n\n{string.Join("\n\n", keywords)}";
    }

}

sealed class SkillLine {
    internal readonly string titleToken;

    // The title of the line for skills that belong to no slot.
    internal const string MiscTitleToken = "LOADOUT_SKILL_MISC";

    // The line's rows, each a list of the skills shown side by side.
    internal readonly List<List<SkillEntry>> rows = new();

    internal SkillLine(string titleToken) { this.titleToken = titleToken; }

    internal static string TitleFor(SkillSlot slot) => slot switch {
        SkillSlot.Primary => "LOADOUT_SKILL_PRIMARY",
        SkillSlot.Secondary => "LOADOUT_SKILL_SECONDARY",
        SkillSlot.Utility => "LOADOUT_SKILL_UTILITY",
        SkillSlot.Special => "LOADOUT_SKILL_SPECIAL",
        _ => MiscTitleToken,
    };

    /// <summary>
    ///     One line per group of extras (by their line key), in slot order: a slot's extras under the slot's title, the
    ///     others under their own line's token or "Misc".
    /// </summary>
    internal static List<SkillLine> FromExtras(SurvivorLoadout body, IEnumerable<ExtraSkill> extras) {
        List<SkillLine> lines = new();
        // Primary to Special sort as 0 to 3 and lines without a slot as 4. OrderBy is stable, so
        // groups of the same slot keep the order their first extra appeared in.
        foreach (var group in extras.GroupBy(extra => extra.LineKey).OrderBy(group => Order(group.First().slot))) {
            ExtraSkill first = group.First();
            // A slot's group takes the slot's title; a group without a slot takes its line token,
            // or "Misc" when it has none.
            var line = new SkillLine(first.slot != SkillSlot.None ? TitleFor(first.slot) : first.lineToken ?? MiscTitleToken);

            line.AddTurningInto(body, first.slot, group);
            lines.Add(line);
        }

        return lines;
    }

    // The order the groups appear in: the four slot lines first, then those without a slot.
    static int Order(SkillSlot slot) => slot != SkillSlot.None ? (sbyte)slot : 4;

    /// <summary>
    ///     Adds a row for each skill the extras replace (or, where they replace none, the slot's own choice): that skill,
    ///     an arrow, and the extras that replace it.
    /// </summary>
    internal void AddTurningInto(SurvivorLoadout body, SkillSlot slot, IEnumerable<ExtraSkill> extras) {
        // Extras that replace nothing are grouped under the slot's current choice, so they show as
        // turning it into them.
        foreach (var chain in extras.GroupBy(extra => extra.replaces ? extra.replaces! : body.Selected(slot))) {
            List<SkillEntry> chainRow = new();
            // With no replaced skill and no choice, the row holds only the extras, without an
            // arrow.
            if (chain.Key) {
                chainRow.Add(SkillEntry.Of(chain.Key));
                chainRow.Add(SkillEntry.Arrow);
            }

            chainRow.AddRange(chain.Select(SkillEntry.Of));
            rows.Add(chainRow);
        }
    }
}
}
