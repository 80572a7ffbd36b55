/*
 * Serves as both the logger provider and the logger, returning itself for every category. All
 * Warning, Error and Critical entries from any category therefore go into the one shared Messages
 * list, which tests can read afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace ELROLIN.AspNetCore.Mvc.Tests
{
    /// <summary>
    /// 收集警告及以上级别的日志
    /// </summary>
    public class LogSink : ILoggerProvider, ILogger
    {
        public List<string> Messages { get; } = new List<string>();

        public ILogger CreateLogger(string categoryName) => this;

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // Log checks the level itself, so callers that skip IsEnabled still cannot add
            // lower-level entries.
            if (IsEnabled(logLevel))
            {
                // Locks the list because requests can log from several threads at once.
                lock (Messages)
                {
                    Messages.Add(formatter(state, exception));
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
