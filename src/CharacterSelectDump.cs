/*
 * Hooks the character select controller's Awake so that it starts a coroutine which waits two
 * realtime seconds and then logs an indented tree of the UI around the skill strip. The shared
 * logged flag controls both starting the coroutine and running the dump, so output is written only
 * once per session. Append walks the tree depth-first and writes each node's name, whether it is
 * inactive, its rounded rect size and any LayoutElement settings.
 */
using RoR2;
using RoR2.UI;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SubSkillsDisplay
{
    // Diagnostic: runs once per session and logs the character select skill strip
    // hierarchy: containers, layout components and sizes.
    internal static class CharacterSelectDump
    {
        /// <summary>
        /// Set only when a dump actually runs. Controllers awakened before that each start a
        /// coroutine, and the check after the wait stops duplicate dumps.
        /// </summary>
        private static bool logged;

        internal static void Init()
        {
            On.RoR2.UI.CharacterSelectController.Awake += (orig, self) =>
            {
                orig(self);
                if (!logged)
                {
                    self.StartCoroutine(DumpAfterLayout(self));
                }
            };
        }

        private static IEnumerator DumpAfterLayout(CharacterSelectController controller)
        {
            // Give the layout a moment to settle so widths are real.
            yield return new WaitForSecondsRealtime(2f);

            // A destroyed controller or a missing container leaves logged false, so a later Awake
            // can try again.
            if (logged || !controller || !controller.skillStripContainer)
            {
                yield break;
            }

            logged = true;
            // Walk up to the loadout background so we can see the whole panel tree.
            Transform root = controller.skillStripContainer;
            // Climbs at most two parents and stops early if it reaches a transform with no parent.
            for (int i = 0; i < 2 && root.parent; i++)
            {
                root = root.parent;
            }

            StringBuilder sb = new StringBuilder("Character select hierarchy:\n");
            Append(sb, root, 0);
            Log.Info(sb.ToString());
        }

        private static void Append(StringBuilder sb, Transform transform, int depth)
        {
            // Indents two spaces per level, so a grandchild's line starts with four spaces.
            sb.Append(' ', depth * 2).Append("- ").Append(transform.name);
            if (!transform.gameObject.activeSelf)
            {
                sb.Append(" (inactive)");
            }

            // Plain Transforms have no rect, so their line gets no size.
            if (transform is RectTransform rect)
            {
                sb.Append("  rect=").Append(Mathf.Round(rect.rect.width)).Append('x').Append(Mathf.Round(rect.rect.height));
            }

            LayoutElement layout = transform.GetComponent<LayoutElement>();
            if (layout)
            {
                sb.Append("  LE(prefW=").Append(layout.preferredWidth)
                  .Append(",prefH=").Append(layout.preferredHeight)
                  .Append(",ignore=").Append(layout.ignoreLayout).Append(')');
            }
            sb.Append('\n');

            for (int i = 0; i < transform.childCount; i++)
            {
                Append(sb, transform.GetChild(i), depth + 1);
            }
        }
    }
}
