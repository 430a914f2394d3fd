/*
 * Wraps Verse logging so every line carries a mod tag, with the local player name when one is set,
 * e.g. "[ProgressionMP:<name>] text", or "[ProgressionMP] text" otherwise.
 */
using Verse;

namespace ProgressionMP
{
    public static class PMPLog
    {
        private static string Prefix
        {
            get
            {
                string user = null;
                // This reads the raw field rather than the Username property, so logging never
                // makes up a random name. Any exception falls back to the untagged prefix.
                try { user = PMPMod.Settings?.username; } catch { }
                return "[ProgressionMP" + (!user.NullOrEmpty() ? ":" + user : "") + "] ";
            }
        }

        public static void Message(string msg) => Verse.Log.Message(Prefix + msg);
        public static void Warning(string msg) => Verse.Log.Warning(Prefix + msg);
        public static void Error(string msg) => Verse.Log.Error(Prefix + msg);
        public static void WarningOnce(string msg, int key) => Verse.Log.WarningOnce(Prefix + msg, key);
        public static void ErrorOnce(string msg, int key) => Verse.Log.ErrorOnce(Prefix + msg, key);
    }
}
