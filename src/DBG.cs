/*
 * Wrappers that send text to the game console or the plugin's BepInEx logger, with debug output
 * gated by a setting.
 */
namespace PortablePals
{
    public static class DBG
    {
        public static void cprt(string s)
        {
            Console.instance.Print(s);
        }

        public static void blogInfo(object o)
        {
            Plugin.logger.LogInfo(o);
        }

        public static void blogWarning(object o)
        {
            Plugin.logger.LogWarning(o);
        }

        public static void blogDebug(object o)
        {
            // Debug messages are logged at warning level, and only while the setting is on.
            if (Plugin.debugout.Value)
            {
                Plugin.logger.LogWarning(o);
            }
        }

        public static void tryblogDebug(object o, object o_backup)
        {
            try
            {
                if (Plugin.debugout.Value)
                {
                    Plugin.logger.LogWarning(o);
                }
            }
            catch
            {
                // Reached if checking the setting or logging the first object throws; the backup
                // is then logged even with debug output off.
                Plugin.logger.LogWarning(o_backup);
            }
        }
    }
}
