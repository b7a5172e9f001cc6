/*
 * Plays through the game the way the loader and the game would, printing what each screen shows.
 * Game.Boot comes first because it clears users, catalogs and hooks. The example survivors are
 * registered before Chainloader.Start, so plug-ins start with them already in the catalog.
 * Character select is then rebuilt once per survivor to show its Extra Skills tab, and frames run
 * for more than two seconds. The pause screen is opened before any run, during runs with a spawned
 * body, and last during a Commander run whose body has not spawned.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;

namespace Host
{
    // Does what the loader and the game do: starts in the game folder, loads the plug-ins under
    // BepInEx/plugins, opens character select and picks each survivor, then plays runs and pauses, printing
    // what each screen shows.
    public static class Program
    {
        public static void Main()
        {
            // Single throws unless the assembly carries exactly one metadata entry keyed
            // GameFolder.
            string gameFolder = typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(data => data.Key == "GameFolder").Value;
            Console.WriteLine($"== Game folder: {gameFolder}");
            Game.Boot(gameFolder);
            LocalUser user = Game.AddLocalUser();
            ExampleContent.Register();
            // Plug-ins are constructed here, with the example content already registered.
            Chainloader.Start();

            Console.WriteLine("== Character select");
            CharacterSelectController select = Game.OpenCharacterSelect();
            Console.WriteLine("Header buttons: " + string.Join(", ", Screens.HeaderButtons(select)));
            // The game's prefab has no ExtraSkillPanel, so this is null unless a plug-in added a
            // panel beside the skill strip container.
            Transform extraPanel = select.skillStripContainer.parent.Find("ExtraSkillPanel");
            foreach (SurvivorDef survivor in SurvivorCatalog.orderedSurvivorDefs)
            {
                // Each survivor in catalog order becomes the user's preference, and the screen is
                // rebuilt before PrintTab reads it.
                user.currentNetworkUser.SetSurvivorPreferenceClient(survivor);
                select.RebuildLocal(false);
                PrintTab(select, extraPanel);
            }

            // Unity's bool conversion is false for a missing or destroyed object, so the resize is
            // skipped when no panel was added.
            if (extraPanel)
            {
                // Marksman is selected again because the loop above left the last survivor in the
                // catalog selected.
                user.currentNetworkUser.SetSurvivorPreferenceClient(ExampleContent.marksman);
                select.RebuildLocal(false);
                ((RectTransform)extraPanel).sizeDelta = new Vector2(300f, 360f);
                Frame.Run(2);
                Console.WriteLine($"Resized the Marksman's Extra Skills panel to 300x360: tiles of {Screens.Tile(extraPanel)}");
            }

            // The debug logs wait two real seconds after character select opens.
            var clock = Stopwatch.StartNew();
            // Running frames for 2.2 seconds, 20 ms apart, leaves a margin past the two-second
            // wait; that comes to at most about 110 frames.
            while (clock.Elapsed.TotalSeconds < 2.2)
            {
                Frame.Run();
                Thread.Sleep(20);
            }

            UnityEngine.Object.Destroy(select.gameObject);

            Console.WriteLine("== Pause menu before a run");
            PauseScreenController pause = Game.OpenPauseScreen();
            // Because of the null-conditional, an empty value is printed when no Abilities button
            // is found.
            Console.WriteLine($"Abilities shown: {AbilitiesButton(pause)?.gameObject.activeSelf}");
            UnityEngine.Object.Destroy(pause.gameObject);

            // This covers Marksman and the last survivor in the catalog, each with a spawned body
            // and a fresh pause screen.
            foreach (SurvivorDef survivor in new[] { ExampleContent.marksman, SurvivorCatalog.orderedSurvivorDefs.Last() })
            {
                Console.WriteLine($"== Run as {Language.GetString(survivor.displayNameToken)}, body spawned");
                Game.StartRun(user, survivor, spawnBody: true);
                pause = Game.OpenPauseScreen();
                Console.WriteLine($"Abilities shown: {AbilitiesButton(pause)?.gameObject.activeSelf}");
                PrintAbilities(pause);
                // For Marksman only, the panel is closed once with its Back button, then reopened
                // and closed with the gamepad cancel event. Each time the output shows whether the
                // submenu still exists and whether the pause panel is shown again.
                if (survivor == ExampleContent.marksman)
                {
                    Screens.Button(pause.submenuObject.transform, "Back").onClick.Invoke();
                    Frame.Run();
                    Console.WriteLine($"Clicked Back: panel open {(bool)pause.submenuObject}, pause panel shown {pause.pausePanel.activeSelf}");
                    AbilitiesButton(pause).onClick.Invoke();
                    HGGamepadInputEvent.Send("UICancel");
                    Frame.Run();
                    Console.WriteLine($"Opened again, sent UICancel: panel open {(bool)pause.submenuObject}, pause panel shown {pause.pausePanel.activeSelf}");
                }

                // Each run's pause screen is destroyed before the next run opens another.
                UnityEngine.Object.Destroy(pause.gameObject);
            }

            Console.WriteLine("== Run as Commander, body not spawned yet (skills from the profile's loadout)");
            // With spawnBody false the master has no body, but StartRun has still copied the
            // profile's loadout into it.
            Game.StartRun(user, ExampleContent.commander, spawnBody: false);
            pause = Game.OpenPauseScreen();
            PrintAbilities(pause);
        }

        private static MPButton AbilitiesButton(PauseScreenController pause) =>
            Screens.Button(pause, "Abilities");

        /// <summary>
        /// Prints one survivor's Extra Skills tab. It stops when the tab is missing or not
        /// interactable; otherwise it opens the tab, prints the panel and clicks the first header,
        /// so the next survivor starts from that header's view.
        /// </summary>
        private static void PrintTab(CharacterSelectController select, Transform extraPanel)
        {
            Console.WriteLine($"-- {select.survivorName.text}");
            MPButton tab = Screens.Button(select, "Extra Skills");
            if (!tab)
            {
                Console.WriteLine("No Extra Skills tab.");
                return;
            }

            var group = tab.GetComponent<CanvasGroup>();
            var navigation = select.GetComponentInChildren<HGHeaderNavigationController>();
            Console.WriteLine($"Extra Skills button: interactable {group.interactable}, alpha {group.alpha}, in header navigation {navigation.headers.Any(header => header.headerButton == tab)}");
            if (!group.interactable)
            {
                return;
            }

            tab.onClick.Invoke();
            Console.WriteLine($"Clicked it: panel shown {extraPanel.gameObject.activeSelf}; {Screens.Label(extraPanel.Find("Intro"))}");
            Screens.Print(Screens.Lines(extraPanel));
            navigation.headers[0].headerButton.onClick.Invoke();
        }

        /// <summary>
        /// Opens the Abilities panel and prints its first child's text, with that text's colour as
        /// RGBA hex, then the intro, the SkillLines rows and their tile size. submenuObject is
        /// tested with Unity's bool conversion, so a missing or destroyed submenu prints the
        /// message instead.
        /// </summary>
        private static void PrintAbilities(PauseScreenController pause)
        {
            AbilitiesButton(pause).onClick.Invoke();
            Transform panel = pause.submenuObject ? pause.submenuObject.transform : null;
            if (!panel)
            {
                Console.WriteLine("No Abilities panel opened.");
                return;
            }

            TMP_Text name = panel.GetChild(0).GetComponentInChildren<TMP_Text>();
            Console.WriteLine($"Abilities panel: {name.text} (#{ColorUtility.ToHtmlStringRGBA(name.color)}); {Screens.Label(panel.Find("Intro"))}");
            Transform lines = panel.Find("SkillLines");
            Screens.Print(Screens.Lines(lines));
            Console.WriteLine($"Tiles of {Screens.Tile(lines)}");
        }
    }
}
