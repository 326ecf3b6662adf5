/*
 * One console logger factory for the whole process; each logger is named after the given type.
 */
using System;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class AppLogger
    {
        private static readonly ILoggerFactory loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());

        public static ILogger CreateLogger(Type type) => loggerFactory.CreateLogger(type);
    }
}
