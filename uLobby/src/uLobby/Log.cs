/*
 * Prints log messages to the console. A message is printed only if its level passes the global
 * level and one of its flags is turned on. Each message becomes a single line made of a prefix and
 * its parts joined with no separator.
 */
using System;
using System.Text;

namespace uLobby
{
    /// <summary>
    /// Writes one line per message, filtered by level and by flags.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Sets the most verbose level that is still printed. The default is Info.
        /// </summary>
        public static LogLevel level = LogLevel.Info;

        /// <summary>
        /// Selects which categories may print. A message prints only if it shares at least one flag
        /// with this mask.
        /// </summary>
        public static LogFlags flags = LogFlags.All;

        public static void Error(LogFlags messageFlags, params object[] parts)
        {
            Write(LogLevel.Error, messageFlags, parts);
        }

        public static void Warning(LogFlags messageFlags, params object[] parts)
        {
            Write(LogLevel.Warning, messageFlags, parts);
        }

        public static void Info(LogFlags messageFlags, params object[] parts)
        {
            Write(LogLevel.Info, messageFlags, parts);
        }

        public static void Debug(LogFlags messageFlags, params object[] parts)
        {
            Write(LogLevel.Debug, messageFlags, parts);
        }

        static void Write(LogLevel messageLevel, LogFlags messageFlags, object[] parts)
        {
            // Drops a message whose level's value is above the configured level, or whose flags
            // have no bit in common with flags.
            if (messageLevel > level || (messageFlags & flags) == 0)
            {
                return;
            }

            StringBuilder line = new StringBuilder("uLobby " + messageLevel + ": ");
            foreach (object part in parts)
            {
                // Adds the parts back to back with no spaces, so callers put separators inside the
                // text they pass. A null part adds nothing.
                line.Append(part);
            }
            Console.WriteLine(line.ToString());
        }
    }
}
