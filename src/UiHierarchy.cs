using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SubSkillsDisplay
{
    // Reads and builds a menu's Unity hierarchy: mirroring a view's skeleton or cloning its part.
    internal static class UiHierarchy
    {
        // The component of type T on original's counterpart under copyRoot, a copy of originalRoot.
        internal static T Counterpart<T>(Transform originalRoot, Transform copyRoot, T original) where T : Component
        {
            GameObject counterpart = original ? Counterpart(originalRoot, copyRoot, original.gameObject) : null;
            return counterpart ? counterpart.GetComponent<T>() : null;
        }

        // Follows original's sibling-index path from originalRoot down from copyRoot; null if
        // original isn't under originalRoot or the copy lacks that path.
        internal static GameObject Counterpart(Transform originalRoot, Transform copyRoot, GameObject original)
        {
            if (!original)
            {
                return null;
            }

            List<int> siblings = new List<int>();
            // Walking up until originalRoot is reached; a null parent before then means original
            // lies outside originalRoot.
            for (Transform transform = original.transform; transform != originalRoot; transform = transform.parent)
            {
                if (!transform)
                {
                    return null;
                }

                // Inserted at the front so the path reads root to leaf.
                siblings.Insert(0, transform.GetSiblingIndex());
            }

            Transform copy = copyRoot;
            foreach (int siblingIndex in siblings)
            {
                // A copy whose tree diverged fails here instead of throwing from GetChild.
                if (siblingIndex >= copy.childCount)
                {
                    return null;
                }

                copy = copy.GetChild(siblingIndex);
            }

            return copy.gameObject;
        }

        // An active copy of template under parent with a fixed font size of at most 20 and word
        // wrapping. Its layout element, added when wrapWidth is given, sizes it by its preferred
        // height and, when given, wrapWidth wide.
        internal static TMP_Text AddText(TMP_Text template, Transform parent, string name, float wrapWidth = -1f)
        {
            GameObject obj = Object.Instantiate(template.gameObject, parent, false);
            obj.name = name;
            obj.SetActive(true);
            TMP_Text text = obj.GetComponent<TMP_Text>();
            text.enableAutoSizing = false;
            // The template's auto-size maximum is used as the base when it has one, as the plain
            // fontSize may be a small auto-sized value; capped at 20 either way.
            text.fontSize = Mathf.Min(template.fontSizeMax > 0f ? template.fontSizeMax : template.fontSize, 20f);
            text.enableWordWrapping = true;
            LayoutElement layout = obj.GetComponent<LayoutElement>();
            if (!layout && wrapWidth > 0f)
            {
                layout = obj.AddComponent<LayoutElement>();
            }

            if (layout)
            {
                layout.ignoreLayout = false;
                // -1 turns these overrides off, so height follows the text's own preferred height.
                layout.preferredHeight = layout.flexibleHeight = layout.minHeight = -1f;
                layout.preferredWidth = wrapWidth > 0f ? wrapWidth : -1f;
            }

            return text;
        }
    }
}
