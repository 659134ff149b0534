/*
 * Static wrapper around one BepInEx log source, which Init must set before any other call. Debug,
 * Error, Fatal and Info always log, while Message and Warning log only when the EnableLogs config
 * entry is on.
 */
using BepInEx.Logging;

namespace SilverTheHedgehog
{
    internal static class Log
    {
        internal static ManualLogSource _logSource;

        internal static void Init(ManualLogSource logSource)
        {
            _logSource = logSource;
        }

        internal static void Debug(object data)
        {
            _logSource.LogDebug(data);
        }
        internal static void Error(object data)
        {
            _logSource.LogError(data);
        }
        internal static void Fatal(object data)
        {
            _logSource.LogFatal(data);
        }
        internal static void Info(object data)
        {
            _logSource.LogInfo(data);
        }
        internal static void Message(object data)
        {
            // The config entry is read on every call, so toggling it takes effect at once.
            if (SilverTheHedgehog.Modules.Config.EnableLogs().Value)
            {
                _logSource.LogMessage(data);
            }
        }
        internal static void Warning(object data)
        {
            if (SilverTheHedgehog.Modules.Config.EnableLogs().Value)
            {
                _logSource.LogWarning(data);
            }
        }
    }
}
