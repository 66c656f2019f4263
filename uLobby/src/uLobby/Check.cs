/*
 * Gives one-line guards that throw ArgumentException, ArgumentNullException or
 * InvalidOperationException when a check fails. Assertion is the exception: a failed assertion is
 * only logged.
 */
using System;

namespace uLobby
{
    /// <summary>
    /// Argument and state checks. Assertion only logs, so the caller goes on.
    /// </summary>
    internal static class Check
    {
        public static void Argument(bool condition, string message)
        {
            if (!condition)
                throw new ArgumentException(message);
        }

        /// <summary>
        /// A bool argument binds to the condition overload above, so this overload only ever tests
        /// reference values for null.
        /// </summary>
        public static void Argument(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static void Verify(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Throws the same exception type as Argument(bool, string).
        /// </summary>
        public static void VerifyArgument(bool condition, string message)
        {
            if (!condition)
                throw new ArgumentException(message);
        }

        public static void Assertion(bool condition, string message)
        {
            // Logs at error level under every flag, so only the log level can hide it.
            if (!condition)
                Log.Error(LogFlags.All, "Assertion failed: ", message);
        }
    }
}
