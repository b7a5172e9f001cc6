using System.Runtime.CompilerServices;
using System.Text;
using RoR2.UI;
using UnityEngine;

namespace SubSkillsDisplay
{
    // Diagnostic: logs the layout of the character-select loadout panel the first time the
    // menu opens.
    internal static class CharacterSelectDump
    {
        static bool logged;

        internal static void Init()
        {
            On.RoR2.UI.CharacterSelectController.Awake += (orig, self) =>
            {
                orig(self);
                // Awake runs each time the character-select menu is built, so the flag keeps the
                // dump to the first menu that reaches it.
                if (!logged)
                    self.StartCoroutine(DumpAfterLayout(self));
            };
        }

        // Dump once, after the layout has settled.
        static System.Collections.IEnumerator DumpAfterLayout(CharacterSelectController controller)
        {
            // Realtime wait, so a paused or scaled game clock does not hold the dump back; two
            // seconds gives the layout time to settle.
            yield return new WaitForSecondsRealtime(2f);

            // The menu may have closed during the wait, and a second coroutine from another Awake
            // may already have logged.
            if (logged || !controller || !controller.skillStripContainer) yield break;
            logged = true;

            // Start two levels up so we see the neighbours of our container too.
            Transform root = controller.skillStripContainer;
            // Stops early when there are fewer than two parents, so root is never null.
            for (int i = 0; i < 2 && root.parent; i++) root = root.parent;

            var sb = new StringBuilder("Character select hierarchy:\n");
            Append(sb, root, 0);
            Log.Info(sb.ToString());
        }

        static void Append(StringBuilder sb, Transform transform, int depth)
        {
            // Two spaces of indent per depth level, so a grandchild of the root starts four spaces
            // in.
            sb.Append(' ', depth * 2).Append("- ").Append(transform.name);
            if (!transform.gameObject.activeSelf) sb.Append(" (inactive)");

            // Sizes are rounded to whole units, so a 119.6 by 40.2 rect logs as 120x40.
            if (transform is RectTransform rect)
                sb.Append("  rect=").Append(Mathf.Round(rect.rect.width)).Append('x').Append(Mathf.Round(rect.rect.height));

            var layout = transform.GetComponent<UnityEngine.UI.LayoutElement>();
            if (layout)
                sb.Append("  LE(prefW=").Append(layout.preferredWidth)
                  .Append(",prefH=").Append(layout.preferredHeight)
                  .Append(",ignore=").Append(layout.ignoreLayout).Append(')');

            sb.Append('\n');

            // Recurses depth-first through every child, inactive ones included, so each line
            // follows its parent.
            for (int i = 0; i < transform.childCount; i++)
                Append(sb, transform.GetChild(i), depth + 1);
        }
    }
}
