using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    // Reads what a screen shows, as a player would: labels, skill lines and the hover box's text.
    public static class Screens
    {
        public sealed record Entry(string icon, string hover);

        public sealed record Line(string title, List<List<Entry>> rows);

        // A menu button by what it is named for: "GenericMenuButton (Back)" is Button(screen, "Back").
        public static MPButton Button(Component screen, string name) =>
            screen.GetComponentsInChildren<MPButton>(true).FirstOrDefault(button => button.name == $"GenericMenuButton ({name})");

        public static string Label(Transform transform) => transform.GetComponentInChildren<TMP_Text>()?.text ?? "";

        public static List<string> HeaderButtons(CharacterSelectController controller) =>
            controller.GetComponentInChildren<HGHeaderNavigationController>().transform.Cast<Transform>()
                .Select(button => $"{button.name} \"{Label(button)}\"").ToList();

        // Each skill line under the panel: its title, and each row's buttons (icon and hover text, which
        // hovering the button puts into the panel's hover box) and arrows (shown as "->").
        public static List<Line> Lines(Transform panel)
        {
            TMP_Text hoverBox = panel.Find("HoverTextBox/HoverText").GetComponent<TMP_Text>();
            return panel.Cast<Transform>().Where(row => row.name == "SkillLine").Select(line => new Line(
                Label(line.Find("SlotLabel")),
                line.Find("ButtonContainer/Rows").Cast<Transform>().Select(row => row.Cast<Transform>().Select(entry =>
                {
                    var button = entry.GetComponent<HGButton>();
                    if (!button)
                    {
                        return new Entry("->", null);
                    }

                    button.OnPointerEnter();
                    return new Entry(button.GetComponent<Image>().sprite?.name, hoverBox.text);
                }).ToList()).ToList())).ToList();
        }

        public static float Tile(Transform panel) =>
            panel.GetComponentsInChildren<HGButton>(true).First(button => button.name == "LoadoutButton(Clone)").GetComponent<LayoutElement>().preferredWidth;

        public static void Print(List<Line> lines)
        {
            foreach (Line line in lines)
            {
                System.Console.WriteLine($"  {line.title}:");
                foreach (List<Entry> row in line.rows)
                {
                    System.Console.WriteLine("    " + string.Join("  ", row.Select(entry => entry.icon)));
                    foreach (Entry entry in row.Where(entry => entry.hover != null))
                    {
                        System.Console.WriteLine($"      hover {entry.icon}: {entry.hover.Replace("\n", "\n        ")}");
                    }
                }
            }
        }
    }
}
