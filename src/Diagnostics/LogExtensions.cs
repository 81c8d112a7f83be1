/*
 * Wraps each ILogger level method (Debug, Error, Fatal, Info, Warn, in plain, exception, format
 * and provider-format overloads) in an extension that takes a LogCountGuard. Every wrapper follows
 * the same steps. With a null guard it forwards the call unchanged. Otherwise it calls
 * IncrementAndCheck(1) and returns without logging when that is false. When the call is allowed,
 * AddSkippedMessagesInfo reads and resets the guard's skipped count and appends it to the message
 * or format before the call is forwarded. A skipped count is therefore reported on a message that
 * does get written, never at the moment a call is refused.
 */
using Photon.SocketServer.Annotations;
using System;
using ExitGames.Logging;

namespace Photon.SocketServer.Diagnostics 
{
    /// <summary>
    /// Provides adapter extension methods for `ILogger`
    /// </summary>
    public static class LogExtensions
    {
        #region Debug

        /// <summary>
        /// A null guard means no throttling, and the message goes straight to logger.Debug. With a
        /// guard, the call is counted first and is only written if the guard allows it.
        /// </summary>
        [PublicAPI]
        public static void Debug(this ILogger logger, LogCountGuard countGuard, object message)
        {
            if (countGuard == null)
            {
                logger.Debug(message);
                return;
            }

            // IncrementAndCheck runs before the skipped count is read. When it returns false
            // nothing is written, and this method leaves the guard's skipped count for a later
            // allowed call to collect.
            if (!countGuard.IncrementAndCheck(1)) 
                return;

            // Example: message "Queue full" with a skipped count of 3 becomes the string "Queue
            // full. Skipped:3". With a count of 0 the original object is passed on unchanged.
            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Debug(message);
        }

        /// <summary>
        /// Same flow as the message-only overload. The exception is forwarded as it is; only the
        /// message gets the skipped suffix.
        /// </summary>
        [PublicAPI]
        public static void Debug(this ILogger logger, LogCountGuard countGuard, object message, Exception exception)
        {
            if (countGuard == null)
            {
                logger.Debug(message, exception);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Debug(message, exception);
        }

        /// <summary>
        /// Format variants append the suffix to the format string, not to the formatted result, so
        /// args still fill the placeholders afterwards: "{0} lost" with skipped 2 becomes "{0}
        /// lost. Skipped:2".
        /// </summary>
        [PublicAPI]
        public static void DebugFormat(this ILogger logger, LogCountGuard countGuard, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.DebugFormat(format, args);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            // format is a string, so this resolves to the string overload of
            // AddSkippedMessagesInfo and stays usable as a format.
            format = AddSkippedMessagesInfo(countGuard, format);

            logger.DebugFormat(format, args);
        }

        /// <summary>
        /// The provider is passed through untouched and only affects how args are formatted. The
        /// skipped count is already plain digits inside the format text.
        /// </summary>
        [PublicAPI]
        public static void DebugFormat(this ILogger logger, LogCountGuard countGuard, IFormatProvider provider, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.DebugFormat(provider, format, args);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            format = AddSkippedMessagesInfo(countGuard, format);

            logger.DebugFormat(provider, format, args);
        }
        #endregion

        #region Error
        /// <summary>
        /// Error overloads repeat the Debug ones step for step; only the target ILogger method
        /// differs.
        /// </summary>
        [PublicAPI]
        public static void Error(this ILogger logger, LogCountGuard countGuard, object message, Exception exception)
        {
            if (countGuard == null)
            {
                logger.Error(message, exception);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Error(message, exception);
        }

        [PublicAPI]
        public static void Error(this ILogger logger, LogCountGuard countGuard, object message)
        {
            if (countGuard == null)
            {
                logger.Error(message);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Error(message);
        }

        [PublicAPI]
        public static void ErrorFormat(this ILogger logger, LogCountGuard countGuard, IFormatProvider provider, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.ErrorFormat(provider, format, args);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            format = AddSkippedMessagesInfo(countGuard, format);

            logger.ErrorFormat(provider, format, args);
        }

        [PublicAPI]
        public static void ErrorFormat(this ILogger logger, LogCountGuard countGuard, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.ErrorFormat(format, args);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            format = AddSkippedMessagesInfo(countGuard, format);

            logger.ErrorFormat(format, args);
        }
        #endregion

        #region Fatal
        /// <summary>
        /// Fatal messages are throttled like any other level: when IncrementAndCheck returns false
        /// they are not written.
        /// </summary>
        [PublicAPI]
        public static void Fatal(this ILogger logger, LogCountGuard countGuard, object message)
        {
            if (countGuard == null)
            {
                logger.Fatal(message);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Fatal(message);
        }

        [PublicAPI]
        public static void Fatal(this ILogger logger, LogCountGuard countGuard, object message, Exception exception)
        {
            if (countGuard == null)
            {
                logger.Fatal(message, exception);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Fatal(message, exception);
        }

        [PublicAPI]
        public static void FatalFormat(this ILogger logger, LogCountGuard countGuard, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.FatalFormat(format, args);
                return;
            }
            
            if (!countGuard.IncrementAndCheck(1)) 
                return;

            format = AddSkippedMessagesInfo(countGuard, format);

            logger.FatalFormat(format, args);
        }

        [PublicAPI]
        public static void FatalFormat(this ILogger logger, LogCountGuard countGuard, IFormatProvider provider, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.FatalFormat(provider, format, args);
                return;
            }
            
            if (!countGuard.IncrementAndCheck(1)) 
                return;

            format = AddSkippedMessagesInfo(countGuard, format);

            logger.FatalFormat(provider, format, args);
        }
        #endregion

        #region Info
        /// <summary>
        /// The level is never passed to the guard. A guard shared between Info and Error calls is
        /// therefore incremented by both, and its skipped count can be appended to a message of
        /// either level.
        /// </summary>
        [PublicAPI]
        public static void Info(this ILogger logger, LogCountGuard countGuard, object message)
        {
            if (countGuard == null)
            {
                logger.Info(message);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Info(message);
        }

        [PublicAPI]
        public static void Info(this ILogger logger, LogCountGuard countGuard, object message, Exception exception)
        {
            if (countGuard == null)
            {
                logger.Info(message, exception);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Info(message, exception);
        }

        [PublicAPI]
        public static void InfoFormat(this ILogger logger, LogCountGuard countGuard, IFormatProvider provider, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.InfoFormat(provider, format, args);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            format = AddSkippedMessagesInfo(countGuard, format);

            logger.InfoFormat(provider, format, args);
        }

        [PublicAPI]
        public static void InfoFormat(this ILogger logger, LogCountGuard countGuard, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.InfoFormat(format, args);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            format = AddSkippedMessagesInfo(countGuard, format);

            logger.InfoFormat(format, args);
        }
        #endregion

        #region Warn
        [PublicAPI]
        public static void Warn(this ILogger logger, LogCountGuard countGuard, object message, Exception exception)
        {
            if (countGuard == null)
            {
                logger.Warn(message, exception);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Warn(message, exception);
        }

        [PublicAPI]
        public static void Warn(this ILogger logger, LogCountGuard countGuard, object message)
        {
            if (countGuard == null)
            {
                logger.Warn(message);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            message = AddSkippedMessagesInfo(countGuard, message);

            logger.Warn(message);
        }

        [PublicAPI]
        public static void WarnFormat(this ILogger logger, LogCountGuard countGuard, IFormatProvider provider, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.WarnFormat(provider, format, args);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            format = AddSkippedMessagesInfo(countGuard, format);

            logger.WarnFormat(provider, format, args);
        }

        [PublicAPI]
        public static void WarnFormat(this ILogger logger, LogCountGuard countGuard, string format, params object[] args)
        {
            if (countGuard == null)
            {
                logger.WarnFormat(format, args);
                return;
            }

            if (!countGuard.IncrementAndCheck(1)) 
                return;

            // As in every format wrapper, the suffix is only added after the guard has allowed the
            // write.
            format = AddSkippedMessagesInfo(countGuard, format);

            logger.WarnFormat(format, args);
        }
        #endregion

        /// <summary>
        /// Calls GetSkippedMessagesAndReset on every use, even when the result is 0. countGuard
        /// must be non-null, or a NullReferenceException is thrown; each wrapper in this class
        /// checks for null before calling.
        /// </summary>
        public static object AddSkippedMessagesInfo(LogCountGuard countGuard, object obj)
        {
            var skipped = countGuard.GetSkippedMessagesAndReset();
            if (skipped != 0)
            {
                // Interpolation turns obj into its ToString text, so the logger receives a string
                // rather than the original object. A null obj yields ". Skipped:N".
                return $"{obj}. Skipped:{skipped}";
            }
            // Returns the same reference when nothing was skipped, so no new string is built on
            // that path.
            return obj;
        }

        /// <summary>
        /// String counterpart of the object version, picked by overload resolution for format
        /// strings. Its string return type lets the result be passed on as a format.
        /// </summary>
        public static string AddSkippedMessagesInfo(LogCountGuard countGuard, string str)
        {
            var skipped = countGuard.GetSkippedMessagesAndReset();
            if (skipped != 0)
            {
                // The added text contains no braces, so the extended format still parses and the
                // placeholders in str keep their indices.
                return $"{str}. Skipped:{skipped}";
            }
            return str;
        }
    }
}
