// Stand-in for the agent host that loads the plugins: it holds the plugins it is given, creates
// console loggers and counts the plugin state change notifications.
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Interfaces;

namespace Stubs
{
    public class StubAgent : IAgent
    {
        private readonly List<object> _plugins = new List<object>();

        public StubAgent(params object[] plugins)
        {
            _plugins.AddRange(plugins);
        }

        /// <summary>
        /// How many times a plugin said that its state changed.
        /// </summary>
        public int StateChangedCount { get; private set; }

        public ILog CreateLogger(string logId, Type type)
        {
            return new ConsoleLog(logId);
        }

        public object FindPluginByType(Type type)
        {
            return _plugins.FirstOrDefault(type.IsInstanceOfType);
        }

        public void NotifyPluginStateChanged()
        {
            StateChangedCount++;
            Console.WriteLine($"Agent: plugin state changed ({StateChangedCount})");
        }

        private class ConsoleLog : ILog
        {
            private readonly string _logId;

            public ConsoleLog(string logId)
            {
                _logId = logId;
            }

            public void Error(string message) => Write("ERROR", message);
            public void Trace(string message) => Write("TRACE", message);
            public void Info(string message) => Write("INFO", message);
            public void Debug(string format, params object[] args) => Write("DEBUG", string.Format(format, args));

            private void Write(string level, string message)
            {
                Console.WriteLine($"{level} [{_logId}] {message}");
            }
        }
    }
}
