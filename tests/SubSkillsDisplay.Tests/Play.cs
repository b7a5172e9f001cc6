/*
 * Test harness shared by the plug-in tests. The constructor redirects Console output into a buffer
 * and lays out a fresh game folder with the plug-in DLLs and an optional config. It then boots the
 * game, adds a local user and the example content, and finally starts the BepInEx chainloader so
 * the plug-ins load last. The helpers pick survivors for the user, find the extra panel, flatten
 * its lines or hovers into strings, and run frames in real time. Test parallelization is disabled
 * assembly-wide because Console and game state are shared process-wide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using Host;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SubSkillsDisplay.Tests
{
    // Starts the stand-in game in a new game folder with the plug-ins under BepInEx/plugins, as the loader
    // does, and keeps what they log.
    internal sealed class Play : IDisposable
    {
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;
        /// <summary>
        /// A new GUID per instance keeps the folders of successive tests apart.
        /// </summary>
        internal readonly string folder = Path.Combine(Path.GetTempPath(), "subskills-" + Guid.NewGuid().ToString("N"));
        internal LocalUser user;

        internal string Log => log.ToString();
        internal string ConfigFile => Path.Combine(folder, "BepInEx", "config", "fennerel-ror2.SubSkillsDisplay.cfg");

        // Boots the game; config, when given, is the plug-in's config file as a user left it.
        internal Play(string config = null, bool withMod = false, bool withUser = true, Action content = null)
        {
            // Set before booting so everything the game and plug-ins write lands in Log.
            Console.SetOut(log);
            string plugins = Path.Combine(folder, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            foreach (string dll in withMod ? new[] { "SubSkillsDisplay.dll", "ExampleMod.dll" } : new[] { "SubSkillsDisplay.dll" })
            {
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll));
            }

            // With no config the plug-in starts from its defaults.
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
                File.WriteAllText(ConfigFile, config);
            }

            Game.Boot(folder);
            user = withUser ? Game.AddLocalUser() : null;
            // Content and any extra setup run before Chainloader.Start, so they are present when
            // the plug-ins load.
            ExampleContent.Register();
            content?.Invoke();
            Chainloader.Start();
        }

        internal CharacterSelectController Pick(CharacterSelectController select, SurvivorDef survivor)
        {
            user.currentNetworkUser.SetSurvivorPreferenceClient(survivor);
            // Rebuilds so the screen reflects the new preference; user must be set, so a Play made
            // withUser false needs a user added first.
            select.RebuildLocal(false);
            return select;
        }

        internal static Transform ExtraPanel(CharacterSelectController select) => select.skillStripContainer.parent.Find("ExtraSkillPanel");

        // The tab's lines as "title: icon icon | icon" with each row's icons, arrows as "->".
        internal static List<string> Lines(Transform panel) =>
            Screens.Lines(panel)
                .Select(line => line.title + ": " + string.Join(" | ", line.rows.Select(row => string.Join(" ", row.Select(entry => entry.icon))))).ToList();

        internal static List<string> Hovers(Transform panel) =>
            Screens.Lines(panel)
                .SelectMany(line => line.rows.SelectMany(row => row.Select(entry => entry.hover))).Where(hover => hover != null).ToList();

        // Runs frames for that much real time.
        internal static void RunFor(double seconds)
        {
            var clock = Stopwatch.StartNew();
            // The do-while runs at least one frame even for zero seconds, and the 20 ms sleep lets
            // real time pass between frames.
            do
            {
                Frame.Run();
                Thread.Sleep(20);
            }
            while (clock.Elapsed.TotalSeconds < seconds);
        }

        /// <summary>
        /// Restores the console, resets frame state and deletes the game folder, so the next test
        /// starts clean.
        /// </summary>
        public void Dispose()
        {
            Console.SetOut(console);
            Frame.Reset();
            Directory.Delete(folder, true);
        }
    }
}
