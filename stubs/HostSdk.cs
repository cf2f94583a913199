// Stand-in for the agent host's SDK, which is its maker's and not to be had here: only the members
// that the Rest Agent Data Handler plugin calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// A logger that the agent creates for a plugin.
    /// </summary>
    public interface ILog
    {
        void Error(string message);
        void Trace(string message);
        void Info(string message);
        void Debug(string format, params object[] args);
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Names a plugin class to the host.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
        }

        public string Version { get; set; }
    }

    /// <summary>
    /// Names a plugin that a plugin needs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Helper
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class ValidationUtils
    {
        public static void ThrowIfNullOrEmptyString(string value, string name)
        {
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("Value cannot be null or empty.", name);
        }

        public static void ThrowIfArgumentNull(object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent's rest manager, which uploads queued requests to the service.
    /// </summary>
    public interface IRestManager
    {
        Task QueueRequestAsync(AgentRestRequest request);
    }
}

namespace Torritix.Genoa.Agent.Interfaces
{
    /// <summary>
    /// The agent that hosts the plugins.
    /// </summary>
    public interface IAgent
    {
        ILog CreateLogger(string logId, Type type);
        object FindPluginByType(Type type);
        void NotifyPluginStateChanged();
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common
{
    /// <summary>
    /// The base of an agent plugin: the host starts it once all plugins are loaded, and stops it.
    /// </summary>
    public abstract class BaseAgentPlugin
    {
        protected BaseAgentPlugin(IAgent agent, string logId)
        {
            Log = agent.CreateLogger(logId, GetType());
        }

        protected ILog Log { get; }

        public abstract AgentPluginInfo GetAgentPluginInfo();

        /// <summary>
        /// Called by the host after it has loaded all plugins.
        /// </summary>
        public void Start()
        {
            OnPluginStarting();
        }

        /// <summary>
        /// Called by the host to stop the plugin.
        /// </summary>
        public void Stop()
        {
            OnPluginStopping();
        }

        protected virtual void OnPluginStarting()
        {
        }

        protected virtual void OnPluginStopping()
        {
        }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    /// <summary>
    /// A plugin that takes agent data.
    /// </summary>
    public interface IAgentDataHandler
    {
        void Handle(object data, AgentDataType dataType);
        void HandleRawData(object data);
        void Handle(IAgentData agentData);
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    public enum AgentDataType
    {
        Alert,
        DeviceInventoryData,
        DeviceHealthData,
        Heartbeat,
        RawJsonData,
        RawBinaryData
    }

    public interface IAgentData
    {
        AgentDataType DataType { get; }
    }

    public class AgentData : IAgentData
    {
        public AgentDataType DataType { get; set; }
        public string EventData { get; set; }
        public int EventId { get; set; }
        public string PluginId { get; set; }
        public DateTime EventTime { get; set; }
    }

    /// <summary>
    /// A request for the rest manager to upload.
    /// </summary>
    public class AgentRestRequest
    {
        public string EventId { get; set; }
        public Method RestMethod { get; set; }
        public object Payload { get; set; }
    }

    /// <summary>
    /// The body posted for a list of agent data.
    /// </summary>
    public class AgentDataPost
    {
        public AgentDataPost(List<IAgentData> agentData)
        {
            AgentData = agentData;
        }

        public List<IAgentData> AgentData { get; }
    }

    /// <summary>
    /// What a plugin reports of itself.
    /// </summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public string PluginState { get; set; }
        public bool PluginEnabled { get; set; }
        public bool PoliciesEnforced { get; set; }
    }
}
