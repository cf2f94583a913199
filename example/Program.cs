/*
 * Reads standard input to its end and makes one plugin call per line. A bad type name, or a
 * payload the plugin refuses, is printed as an error and the loop goes on. When input ends it
 * prints every request the stub rest manager holds, in queue order, then the plugin's info. It
 * calls Stop only after that, so the state shown is read while the plugin is still started.
 */
using System;
using System.Text;
using Stubs;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;

namespace Torritix.Genoa.Agent.Plugin.RestAgentDataHandler.Example
{
    /// <summary>
    /// Does the agent host's part: loads, starts and feeds the plugin, then prints what it queued
    /// and its info. Each input line is "AgentDataType payload".
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var restManager = new StubRestManager();
            var plugin = new RestAgentDataHandlerPlugin(new StubAgent(restManager));
            plugin.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A limit of 2 keeps the spaces inside the payload: "Alert disk full" gives
                // "Alert" and "disk full". A line with no space gets an empty payload.
                var parts = line.Split(' ', 2);
                var payload = parts.Length > 1 ? parts[1] : "";
                try
                {
                    // TryParse also accepts a number such as "42", so IsDefined turns away values
                    // that have no named member.
                    if (!Enum.TryParse(parts[0], out AgentDataType dataType) || !Enum.IsDefined(dataType))
                        throw new ArgumentException("Unknown data type: " + parts[0]);
                    plugin.Handle(dataType == AgentDataType.RawBinaryData ? Encoding.UTF8.GetBytes(payload) : payload,
                        dataType);
                }
                catch (ArgumentException e)
                {
                    Console.WriteLine($"Error: {line}: {e.Message}");
                }
            }

            foreach (var request in restManager.Requests)
            {
                var payloadText = request.Payload is byte[] bytes ? Convert.ToBase64String(bytes) : request.Payload;
                Console.WriteLine($"Queued: {request.EventId} {request.RestMethod} {payloadText}");
            }

            var info = plugin.GetAgentPluginInfo();
            Console.WriteLine($"Plugin: {info.PluginName} {info.PluginGuid} version {info.PluginVersion}");
            Console.WriteLine($"Description: {info.PluginDescription}");
            Console.WriteLine($"API version: {info.PluginApiVersion}, state: {info.PluginState}");
            plugin.Stop();
        }
    }
}
