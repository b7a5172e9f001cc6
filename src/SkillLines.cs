using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace SubSkillsDisplay;

/// <summary>
///     Lays out and draws <see cref="SkillLine"/>s: the Loadout tab's own row recipe (its <c>SlotLabel</c>
///     plus a row of buttons), one per line, with an arrow between each line's skills.
/// </summary>
internal static class SkillLines
{
    /// <summary>The size a skill tile is drawn at unless the lines have to shrink to fit.</summary>
    internal const float Tile = 76f;

    /// <summary>The smallest a tile is allowed to be.</summary>
    private const float MinTile = 32f;

    /// <summary>The height a line adds on top of its rows.</summary>
    private const float LinePadding = 20f;

    /// <summary>The width the row's title takes before its buttons.</summary>
    private const float TitleWidth = 136f;

    /// <summary>The spacing between a row's buttons at <see cref="Tile"/>.</summary>
    private const float ButtonSpacing = 16f;

    /// <summary>The spacing between a line's rows at <see cref="Tile"/>; it scales with the tile.</summary>
    private const float RowSpacing = 12f;

    /// <summary>
    ///     The arrows RoR2's own skill selection draws: texBasicArrowRight, whose bright pixels already
    ///     point right, so there is nothing to transform.
    /// </summary>
    private const string ArrowAddress = "RoR2/Base/UI/texBasicArrowRight.png";

    /// <summary>An arrow's width at <see cref="Tile"/>.</summary>
    private const float ArrowWidth = 24f;

    private static Sprite? arrow;

    /// <summary>
    /// Set before loading, so a failed load is neither retried nor logged again for each arrow.
    /// </summary>
    private static bool arrowLoaded;

    /// <summary>A line's height: its label plus its rows at <paramref name="tile"/> each.</summary>
    internal static float LineHeight(SkillLine line, float tile) =>
        LinePadding
      + line.rows.Count * tile
      + Mathf.Max(0, line.rows.Count - 1) * RowSpacing * tile / Tile;

    /// <summary>
    ///     The height the lines' recipes occupy at <paramref name="tile"/>, with <paramref name="spacing"/>
    ///     between neighbouring lines.
    /// </summary>
    internal static float Height(ICollection<SkillLine> lines, float tile, float spacing)
    {
        // An empty collection has height 0.
        return lines.Sum(line => LineHeight(line, tile)) + Mathf.Max(0, lines.Count - 1) * spacing;
    }

    /// <summary>
    ///     The largest a tile can be without a row overflowing <paramref name="width"/> beside its title, or
    ///     the lines overflowing <paramref name="height"/>. Clamped between <see cref="MinTile"/> and
    ///     <see cref="Tile"/>.
    /// </summary>
    internal static float FitTile(ICollection<SkillLine> lines, float width, float height, float spacing)
    {
        var tile = Tile;
        // Empty rows are skipped, since they would make needed zero below.
        var rows = lines.SelectMany(line => line.rows).Where(row => row.Count > 0);

        foreach (var row in rows)
        {
            // Measured at the full Tile size. Build scales every part of a row, including spacing
            // and arrows, by tile / Tile, so the width needed grows in proportion. Skill, arrow,
            // skill needs 76 + 24 + 76 + 2 × 16 = 208; with 104 beside the title that gives 76 ×
            // 104 / 208 = 38.
            var needed = row.Sum(entry => entry.isArrow ? ArrowWidth : Tile)
                       + Mathf.Max(0, row.Count - 1) * ButtonSpacing;
            tile = Mathf.Min(tile, Tile * (width - TitleWidth) / needed);
        }

        // Label padding and the spacing between lines stay fixed as the tile shrinks. Only the
        // rows and their spacing scale, so the tile is solved against what is left of the height.
        var padding = lines.Count * LinePadding + Mathf.Max(0, lines.Count - 1) * spacing;
        var variable = Height(lines, Tile, spacing) - padding;

        // With no rows there is nothing that scales and no height limit to apply.
        if (variable > 0f)
        {
            tile = Mathf.Min(tile, Tile * (height - padding) / variable);
        }

        // Clamping to MinTile can still leave the lines overflowing when space is very tight, or
        // when width is below TitleWidth.
        return Mathf.Clamp(tile, MinTile, Tile);
    }

    /// <summary>
    ///     Builds the lines as children of <paramref name="container"/>, each the Loadout tab's own
    ///     SlotLabel followed by a row of its buttons, with an arrow between each line's skills. Returns the
    ///     spawned rows.
    /// </summary>
    internal static List<GameObject> Build(
        RectTransform container,
        IEnumerable<SkillLine> lines,
        Color color,
        LanguageTextMeshController? hoverText,
        UILayerKey requiredTopLayer,
        float tile)
    {
        var scale = tile / Tile;
        var rows = new List<GameObject>();
        var rowPrefab = LoadoutPanelController.rowPrefab;
        var buttonPrefab = LoadoutPanelController.loadoutButtonPrefab;

        // Without the prefabs nothing is built and an empty list is returned.
        if (!rowPrefab || !buttonPrefab)
        {
            Log.Warning("The Loadout tab's row prefabs aren't loaded; skill lines can't be shown.");
            return rows;
        }

        foreach (var line in lines)
        {
            var row = UnityEngine.Object.Instantiate(rowPrefab, container, worldPositionStays: false);
            row.name = "SkillLine";
            rows.Add(row);

            // The selection highlight and its checkbox belong to Loadout's own rows, where they show
            // which loadout is selected. A skill line has nothing to select.
            var highlight = row.transform.Find("ButtonSelectionHighlight, Checkbox");

            if (highlight)
            {
                UnityEngine.Object.Destroy(highlight.gameObject);
            }

            // The line's title is drawn in the given colour.
            var label = row.transform.Find("SlotLabel");

            if (label)
            {
                var text = label.GetComponent<LanguageTextMeshController>();

                if (text)
                {
                    text.token = line.titleToken;
                }

                var graphic = label.GetComponent<HGTextMeshProUGUI>();

                if (graphic)
                {
                    graphic.color = color;
                }
            }

            // The row's LayoutElement is what the container lays out, so it carries the line's full height.
            var layout = row.GetComponent<LayoutElement>();

            if (layout)
            {
                layout.minHeight = layout.preferredHeight = LineHeight(line, tile);
            }

            var buttons = row.transform.Find("ButtonContainer") ?? row.transform;
            // Spacing is scaled the same way as in LineHeight and FitTile, so the drawn rows match
            // the height worked out for them.
            var rowsHost = AddLayout<VerticalLayoutGroup>("Rows", buttons, RowSpacing * scale);

            foreach (var arrangement in line.rows)
            {
                var buttonRow = AddLayout<HorizontalLayoutGroup>("Row", rowsHost, ButtonSpacing * scale);

                foreach (var entry in arrangement)
                {
                    if (entry.isArrow)
                    {
                        AddArrow(buttonRow, color, tile);
                    }
                    else
                    {
                        AddButton(buttonPrefab, buttonRow, entry, color, hoverText, requiredTopLayer, tile);
                    }
                }
            }

            // Keeps the row's spacer after the skills, so they sit next to each other.
            buttons.Find("Spacer")?.SetAsLastSibling();
        }

        return rows;
    }

    private static Transform AddLayout<T>(string name, Transform parent, float spacing)
        where T : HorizontalOrVerticalLayoutGroup
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, worldPositionStays: false);
        var group = go.AddComponent<T>();
        group.spacing = spacing;
        group.childAlignment = TextAnchor.UpperLeft;
        // Children take their LayoutElement sizes, without stretching to fill the group.
        group.childControlWidth = group.childControlHeight = true;
        group.childForceExpandWidth = group.childForceExpandHeight = false;
        return go.transform;
    }

    /// <summary>
    ///     One skill as Loadout draws one: a LoadoutButton with its tooltip destroyed and its aspect fitter
    ///     disabled, showing the skill's icon and hover text. Clicks on it do nothing.
    /// </summary>
    private static void AddButton(
        GameObject buttonPrefab,
        Transform parent,
        SkillEntry entry,
        Color color,
        LanguageTextMeshController? hoverText,
        UILayerKey requiredTopLayer,
        float tile)
    {
        var go = UnityEngine.Object.Instantiate(buttonPrefab, parent, worldPositionStays: false);
        var button = go.GetComponent<HGButton>();

        if (!button)
        {
            return;
        }

        // A fixed square at the tile size.
        var layout = go.GetComponent<LayoutElement>();

        if (layout)
        {
            layout.minWidth = layout.preferredWidth = layout.minHeight = layout.preferredHeight = tile;
        }

        var aspect = go.GetComponent<AspectRatioFitter>();

        if (aspect)
        {
            // It would otherwise resize the button away from the fixed square set above.
            aspect.enabled = false;
        }

        if (button.targetGraphic is Image image)
        {
            image.sprite = entry.icon;
        }

        button.updateTextOnHover = true;
        button.hoverLanguageTextMeshController = hoverText;
        button.hoverToken = entry.HoverText(color);
        button.requiredTopLayer = requiredTopLayer;

        // The button stays interactable so it still reacts to hovering; clicks are disabled instead,
        // since a skill isn't a selectable loadout entry.
        button.interactable = true;
        button.disablePointerClick = true;
        button.disableGamepadClick = true;

        // Kept at full strength regardless of the button's state.
        var colors = button.colors;
        colors.colorMultiplier = 1f;
        button.colors = colors;

        var tooltip = go.GetComponent<TooltipProvider>();

        if (tooltip)
        {
            UnityEngine.Object.Destroy(tooltip);
        }
    }

    private static void AddArrow(Transform parent, Color color, float tile)
    {
        if (!arrowLoaded)
        {
            arrowLoaded = true;
            AsyncOperationHandle<Sprite> handle = Addressables.LoadAssetAsync<Sprite>(ArrowAddress);
            // Blocks until the sprite is loaded, but only for the first arrow drawn.
            arrow = handle.WaitForCompletion();

            if (!arrow)
            {
                Log.Warning($"Could not load {ArrowAddress}; skill lines are shown without arrows.");
            }
        }

        if (!arrow)
        {
            return;
        }

        var go = new GameObject("Arrow", typeof(RectTransform));
        go.transform.SetParent(parent, worldPositionStays: false);
        var image = go.AddComponent<Image>();
        image.sprite = arrow;
        image.color = color;
        image.preserveAspect = true;
        // Hover stays with the buttons and does not stop on the arrow.
        image.raycastTarget = false;

        // Scaled with the tile: its width from ArrowWidth, its height a full tile.
        var layout = go.AddComponent<LayoutElement>();
        // At a tile of 38 the arrow is 12 wide and 38 tall.
        layout.minWidth = layout.preferredWidth = ArrowWidth * tile / Tile;
        layout.minHeight = layout.preferredHeight = tile;
    }
}
