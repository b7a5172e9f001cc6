using BepInEx.Logging;

namespace SubSkillsDisplay
{
    internal static class Log
    {
        /// <summary>
        /// Init must be called before any logging method; until then every call throws on the null
        /// source.
        /// </summary>
        private static ManualLogSource _source;

        internal static void Init(ManualLogSource source)
        {
            _source = source;
        }

        /// <summary>
        /// Each method forwards unchanged to the matching BepInEx log level.
        /// </summary>
        internal static void Debug(object data) => _source.LogDebug(data);
        internal static void Info(object data) => _source.LogInfo(data);
        internal static void Message(object data) => _source.LogMessage(data);
        internal static void Warning(object data) => _source.LogWarning(data);
        internal static void Error(object data) => _source.LogError(data);
        internal static void Fatal(object data) => _source.LogFatal(data);
    }
}
