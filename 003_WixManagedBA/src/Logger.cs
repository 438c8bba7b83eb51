/*
 * Forwards formatted messages to the bootstrapper engine log. Until Initialize sets the engine,
 * messages are silently dropped. All writes share one lock, so messages from different threads go
 * to the engine one at a time.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;

namespace Wix.ManagedBA
{
    public static class Logger
    {
        private static readonly Object _lock = new Object();
        private static Engine _engine;

        public static void Initialize(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Appends the exception text on a new line after the formatted message.
        /// </summary>
        public static void Debug(Exception exception, string messageFormat, params object[] args)
        {
            Log(LogLevel.Debug, String.Format(messageFormat, args) + "\n" + exception.ToString());
        }

        public static void DebugFormat(string messageFormat, params object[] args)
        {
            Log(LogLevel.Debug, String.Format(messageFormat, args));
        }

        public static void Error(Exception exception, string messageFormat, params object[] args)
        {
            Log(LogLevel.Error, String.Format(messageFormat, args) + "\n" + exception.ToString());
        }

        /// <summary>
        /// Info messages are written at Verbose level.
        /// </summary>
        public static void InfoFormat(string messageFormat, params object[] args)
        {
            Log(LogLevel.Verbose, String.Format(messageFormat, args));
        }

        private static void Log(LogLevel logLevel, String message)
        {
            lock (_lock)
            {
                if (_engine != null)
                {
                    _engine.Log(logLevel, message);
                }
            }
        }
    }
}
