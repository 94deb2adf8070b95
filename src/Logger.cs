/*
 * Routes log calls from anywhere in the mod to the plug-in's log source,
 * ItemFavoriteFramework.Log. While that source is still null, each line is written to the console
 * instead. Every level checks Log on each call, so lines logged early go to the console and later
 * ones go to the plug-in log.
 */
namespace ItemFavoriteFramework
{
    /// <summary>
    /// The plug-in's log, for the code outside the plug-in class. Until the plug-in's log source exists, lines go
    /// to the console.
    /// </summary>
    internal static class Logger
    {
        internal static void LogDebug(object message)
        {
            if (ItemFavoriteFramework.Log != null) ItemFavoriteFramework.Log.LogDebug(message);
            else Fallback("Debug", message);
        }

        internal static void LogInfo(object message)
        {
            if (ItemFavoriteFramework.Log != null) ItemFavoriteFramework.Log.LogInfo(message);
            else Fallback("Info", message);
        }

        internal static void LogWarning(object message)
        {
            if (ItemFavoriteFramework.Log != null) ItemFavoriteFramework.Log.LogWarning(message);
            else Fallback("Warning", message);
        }

        internal static void LogError(object message)
        {
            if (ItemFavoriteFramework.Log != null) ItemFavoriteFramework.Log.LogError(message);
            else Fallback("Error", message);
        }

        private static void Fallback(string level, object message)
        {
            // For example, LogError("x") before Log exists prints "[Error: " followed by
            // PluginName, then "] x".
            System.Console.WriteLine("[" + level + ": " + ItemFavoriteFramework.PluginName + "] " + message);
        }
    }
}
