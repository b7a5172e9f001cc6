// Stand-in for the loader's generated hook assembly (On.RoR2.UI): one event per hooked game method; the
// game's method runs the subscribed hooks around its own body, the latest outermost.
using System;
using System.Linq;

namespace On.RoR2.UI
{
    public static class CharacterSelectController
    {
        public delegate void orig_Awake(global::RoR2.UI.CharacterSelectController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.CharacterSelectController self);
        public delegate void orig_RebuildLocal(global::RoR2.UI.CharacterSelectController self, bool deselectButtons);
        public delegate void hook_RebuildLocal(orig_RebuildLocal orig, global::RoR2.UI.CharacterSelectController self, bool deselectButtons);

        public static event hook_Awake Awake;
        public static event hook_RebuildLocal RebuildLocal;

        internal static void RunAwake(global::RoR2.UI.CharacterSelectController self, orig_Awake body) =>
            Chain(Awake, body, (hook, inner) => s => hook(inner, s))(self);

        internal static void RunRebuildLocal(global::RoR2.UI.CharacterSelectController self, bool deselectButtons, orig_RebuildLocal body) =>
            Chain(RebuildLocal, body, (hook, inner) => (s, d) => hook(inner, s, d))(self, deselectButtons);

        /// <summary>
        /// Drops every subscribed hook at once. The generated hook classes have no such member:
        /// there, each hook is removed on its own with -=.
        /// </summary>
        internal static void Clear()
        {
            Awake = null;
            RebuildLocal = null;
        }

        internal static TOrig Chain<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> wrap) where THook : Delegate =>
            (hooks?.GetInvocationList() ?? Array.Empty<Delegate>()).Cast<THook>().Aggregate(body, (inner, hook) => wrap(hook, inner));
    }

    public static class PauseScreenController
    {
        public delegate void orig_Awake(global::RoR2.UI.PauseScreenController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.PauseScreenController self);
        public delegate void orig_OnEnable(global::RoR2.UI.PauseScreenController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.UI.PauseScreenController self);

        public static event hook_Awake Awake;
        public static event hook_OnEnable OnEnable;

        internal static void RunAwake(global::RoR2.UI.PauseScreenController self, orig_Awake body) =>
            CharacterSelectController.Chain(Awake, body, (hook, inner) => s => hook(inner, s))(self);

        internal static void RunOnEnable(global::RoR2.UI.PauseScreenController self, orig_OnEnable body) =>
            CharacterSelectController.Chain(OnEnable, body, (hook, inner) => s => hook(inner, s))(self);

        internal static void Clear()
        {
            Awake = null;
            OnEnable = null;
        }
    }
}
