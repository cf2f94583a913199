/*
 * Drives the plugin as the host would, through a StubAgent holding a StubRestManager, and checks
 * the requests it queues. Typed data is queued as a JSON object whose AgentData array holds one
 * item. Raw data goes out either as the same object or as JSON text. State is checked against how
 * often the plugin notifies the agent. xUnit builds a new class instance for each test, so every
 * test starts with an empty request list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using RestSharp;
using Stubs;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Xunit;

namespace Torritix.Genoa.Agent.Plugin.RestAgentDataHandler.Tests
{
    public class RestAgentDataHandlerPluginTests
    {
        private const string RawJsonEventId = "{7879D4EA-0518-4F0F-869E-04427401061D}";
        private const string RawBinaryEventId = "{78696942-5248-48C3-AA91-45351DEBAE2B}";

        private readonly StubRestManager _restManager = new StubRestManager();

        /// <summary>
        /// Creates the plugin with an agent that holds the given plugins and starts it, as the host does.
        /// </summary>
        private static RestAgentDataHandlerPlugin StartPlugin(StubAgent agent)
        {
            var plugin = new RestAgentDataHandlerPlugin(agent);
            plugin.Start();
            return plugin;
        }

        /// <summary>
        /// The agent holds only the shared rest manager, so every request the plugin queues lands
        /// in _restManager.
        /// </summary>
        private RestAgentDataHandlerPlugin StartPlugin() => StartPlugin(new StubAgent(_restManager));

        [Theory]
        [InlineData(AgentDataType.Alert, "{D5E3111F-9844-4E86-AFF8-9195BECC9A57}")]
        [InlineData(AgentDataType.DeviceInventoryData, "{5AE23EA3-2E92-4851-9BEE-17A98FE23174}")]
        [InlineData(AgentDataType.DeviceHealthData, "{1440E7FF-7926-4FE2-8B45-AC7DDE358C5A}")]
        [InlineData(AgentDataType.Heartbeat, "{595C9A02-EC0B-44F5-AFAB-5FBAD442ACA1}")]
        public void TypedDataIsQueuedAsOneItemListUnderItsEventId(AgentDataType dataType, string eventId)
        {
            StartPlugin().Handle("disk full", dataType);

            var request = Assert.Single(_restManager.Requests);
            Assert.Equal(eventId, request.EventId);
            Assert.Equal(Method.POST, request.RestMethod);
            var item = (JObject)Assert.Single(JObject.Parse((string)request.Payload)["AgentData"]);
            Assert.Equal("disk full", (string)item["EventData"]);
            // The item's EventId and PluginId are fixed values, separate from the request's event
            // id. DataType is written as the enum's number, for example 3 for Heartbeat.
            Assert.Equal(1000000, (int)item["EventId"]);
            Assert.Equal("8799", (string)item["PluginId"]);
            Assert.Equal((int)dataType, (int)item["DataType"]);
        }

        [Fact]
        public void NonStringTypedDataKeepsItsPayloadAsJson()
        {
            StartPlugin().Handle(new List<string> { "disk full", "cpu hot" }, AgentDataType.Alert);

            var payload = JObject.Parse((string)Assert.Single(_restManager.Requests).Payload);
            // A payload that is not a string is written as JSON text and stored as a string, so
            // the list comes back as the text of a JSON array, not a nested array.
            Assert.Equal("[\"disk full\",\"cpu hot\"]", (string)payload["AgentData"][0]["EventData"]);
        }

        [Fact]
        public void AgentDataOfAnotherTypeIsQueuedWithEmptyEventId()
        {
            // Through this overload a RawJsonData item gets an empty event id, although raw data
            // sent through Handle(object, type) gets RawJsonEventId.
            StartPlugin().Handle(new AgentData { DataType = AgentDataType.RawJsonData, EventData = "x" });

            Assert.Equal("", Assert.Single(_restManager.Requests).EventId);
        }

        [Fact]
        public void RawDataIsQueuedUnwrapped()
        {
            var plugin = StartPlugin();
            var bytes = new byte[] { 1, 2, 3 };

            plugin.Handle("{\"a\":1}", AgentDataType.RawJsonData);
            plugin.Handle(bytes, AgentDataType.RawBinaryData);
            plugin.Handle(new List<string> { "a", "b" }, AgentDataType.RawJsonData);

            Assert.Collection(_restManager.Requests,
                request =>
                {
                    Assert.Equal(RawJsonEventId, request.EventId);
                    Assert.Equal(Method.POST, request.RestMethod);
                    // A raw JSON string is not sent as is: {"a":1} becomes a one-element JSON
                    // array holding that text as a string, with its quotes escaped.
                    Assert.Equal("[\"{\\\"a\\\":1}\"]", request.Payload);
                },
                request =>
                {
                    Assert.Equal(RawBinaryEventId, request.EventId);
                    Assert.Equal(Method.POST, request.RestMethod);
                    // Bytes are queued as the same array instance, not as a copy or an encoding.
                    Assert.Same(bytes, request.Payload);
                },
                request => Assert.Equal("[\"a\",\"b\"]", request.Payload));
        }

        [Fact]
        public void EmptyOrNullDataIsRefused()
        {
            var plugin = StartPlugin();

            // An empty string throws ArgumentException, and null throws ArgumentNullException on
            // each of the three entry points; none of these calls queues anything.
            Assert.Throws<ArgumentException>(() => plugin.Handle("", AgentDataType.Alert));
            Assert.Throws<ArgumentNullException>(() => plugin.Handle(null, AgentDataType.Alert));
            Assert.Throws<ArgumentNullException>(() => plugin.HandleRawData(null));
            Assert.Throws<ArgumentNullException>(() => plugin.Handle((IAgentData)null));
            Assert.Empty(_restManager.Requests);
        }

        [Fact]
        public void StateFollowsStartAndStopAndIsNotifiedOnRealChanges()
        {
            var agent = new StubAgent(_restManager);
            var plugin = StartPlugin(agent);
            Assert.Equal("Active", plugin.GetAgentPluginInfo().PluginState);
            // Start alone accounts for two notifications.
            Assert.Equal(2, agent.StateChangedCount);

            plugin.Stop();
            // The second Stop leaves the state at Stopped and adds no notification, so the count
            // rises only from 2 to 3.
            plugin.Stop();
            Assert.Equal("Stopped", plugin.GetAgentPluginInfo().PluginState);
            Assert.Equal(3, agent.StateChangedCount);

            // An agent holding no rest manager still lets the plugin start, but the plugin reports
            // this in its state instead of Active.
            Assert.Equal("No rest manager", StartPlugin(new StubAgent()).GetAgentPluginInfo().PluginState);
        }

        [Fact]
        public void InfoDescribesThePlugin()
        {
            var info = StartPlugin().GetAgentPluginInfo();

            Assert.Equal("Rest Agent Data Handler Plugin", info.PluginName);
            Assert.Equal(new Guid("B84080C4-818B-40C3-8B82-00081431DFD4"), info.PluginGuid);
            Assert.Equal("1.0", info.PluginApiVersion);
            var assemblyPath = typeof(RestAgentDataHandlerPlugin).Assembly.Location;
            // PluginVersion is the file version of the plugin's assembly, not a fixed string.
            Assert.Equal(FileVersionInfo.GetVersionInfo(assemblyPath).FileVersion, info.PluginVersion);
            Assert.Contains("rest manager", info.PluginDescription);
            Assert.True(info.PluginEnabled);
            Assert.True(info.PoliciesEnforced);
        }
    }
}
