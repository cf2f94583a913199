using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Newtonsoft.Json;
using RestSharp;
using ILog = Torritix.Client.Framework.Common.ILog;

namespace Torritix.Genoa.Agent.Plugin.RestAgentDataHandler
{
    /// <summary>
    /// A Data Handler plugin that will receive AgentData and transform it according to a request from the
    /// Genoa ManagementController suitable for uploading to Genoa Service
    /// </summary>
    [PluginAttribute(PluginId, PluginName, Version = PluginVersion)]
    [PluginRequires(Id = "{6D5932FF-4BB6-47E7-B486-D233E7991ABC}", Version = "1.0")]
    public class RestAgentDataHandlerPlugin : BaseAgentPlugin, IAgentDataHandler
    {
        private const string PluginId = "{B84080C4-818B-40C3-8B82-00081431DFD4}";
        private const string PluginName = "Rest Agent Data Handler Plugin";
        private const string PluginVersion = "1.0";
        private static readonly Guid PluginGuid = new Guid(PluginId);
        // ReSharper disable once MemberCanBePrivate.Global
        public const string PluginLogId = "RAGDHN";

        private readonly string _pluginFileVersion;
        private readonly object _syncObject = new object();

        private readonly IAgent _agent;
        private ManagerState _managerState;
        private IRestManager _restManager;
        private readonly ILog log;

        /// <summary>
        /// Construct an instance of the rest agent data handler plugin
        /// </summary>
        /// <param name="agent"></param>
        public RestAgentDataHandlerPlugin(IAgent agent) : base(agent, PluginLogId)
        {
            _agent = agent;
            log = agent.CreateLogger(PluginLogId, _agent.GetType());
            try
            {
                // The file version of the executing assembly is reported as PluginVersion.
                // PluginVersion, the API version, is reported separately.
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                _pluginFileVersion = fileVersionInfo.FileVersion;
            }
            catch (Exception e)
            {
                Log?.Error("RestAgentDataHandlerPlugin: Exception: " + e.Message);
                Log?.Trace("RestAgentDataHandlerPlugin: Stack Trace: " + e.StackTrace);
                // The exception is rethrown, so a failure to read the version fails construction
                // of the plugin.
                throw;
            }
        }

        /// <summary>
        /// Handle AgentData Object which may be a string, a List(string), or EventData
        /// </summary>
        /// <param name="data"></param>
        /// <param name="dataType"></param>
        public void Handle(object data, AgentDataType dataType)
        {
            if (data is string)
            {
                ValidationUtils.ThrowIfNullOrEmptyString(data as string, "data");
            }
            else
            {
                ValidationUtils.ThrowIfArgumentNull(data, nameof(data));
            }

            // Raw JSON and raw binary data skip the AgentData wrapper entirely and go to
            // HandleRawData, so they never reach the event id switch in Handle(IAgentData).
            if (dataType == AgentDataType.RawJsonData || dataType == AgentDataType.RawBinaryData)
            {
                HandleRawData(data);
                return;
            }

            // Any other data is wrapped with a fixed event id and plugin id. Non-string data, such
            // as a list of strings or an event data object, is set as EventData in its JSON form.
            Handle(new AgentData
            {
                DataType = dataType, EventData = data as string ?? JsonConvert.SerializeObject(data), EventId = 1000000, PluginId = "8799", EventTime = DateTime.Now
            });
        }

        /// <summary>
        /// Handle raw data, which will be uploaded directly
        /// without modification to the Genoa service.
        /// </summary>
        /// <param name="data"></param>
        public void HandleRawData(object data)
        {
            ValidationUtils.ThrowIfArgumentNull(data, nameof(data));
            // byte[] is queued as it is. Anything else is queued as a JSON array of strings.
            if (!(data is byte[]))
            {
                // A string payload is sent as a one-element JSON array, so "abc" is posted as
                // ["abc"]. A list of strings is sent as it is, and any other object as its JSON form.
                var listRawData = data as List<string> ?? new List<string> { data as string ?? JsonConvert.SerializeObject(data) };
                Log?.Debug("The data is :: {0}", JsonConvert.SerializeObject(listRawData));
                // _restManager is assigned only in OnPluginStarting. Calling this before startup,
                // or after startup failed to find a rest manager, dereferences null.
                _restManager.QueueRequestAsync(new AgentRestRequest
                {
                    EventId = "{7879D4EA-0518-4F0F-869E-04427401061D}",
                    RestMethod = Method.POST,
                    Payload = JsonConvert.SerializeObject(listRawData)
                });
            }
            else
            {
                // The byte array is base64-encoded only for the log message. The queued payload is
                // the byte array itself.
                Log?.Debug("The data is :: {0}", Convert.ToBase64String(data as byte[]));
                _restManager.QueueRequestAsync(new AgentRestRequest()
                {
                    EventId = "{78696942-5248-48C3-AA91-45351DEBAE2B}",
                    RestMethod = Method.POST,
                    Payload = data
                });
            }
        }

        /// <summary>
        /// Handle AgentData Object which contains a Event Observation or Inventory
        /// </summary>
        /// <param name="agentData"></param>
        public void Handle(IAgentData agentData)
        {
            ValidationUtils.ThrowIfArgumentNull(agentData, nameof(agentData));

            // construct an upload request
            var agentRestRequest = new AgentRestRequest();

            // Even a single item is posted as a list, wrapped in AgentDataPost.
            var listAgentData = new List<IAgentData> { agentData };

            // The event id picked here sets how the service classifies the upload. Any other data
            // type is queued with an empty event id rather than being rejected.
            switch (agentData.DataType)
            {
                case AgentDataType.Alert:
                    agentRestRequest.EventId = "{D5E3111F-9844-4E86-AFF8-9195BECC9A57}";
                    break;
                case AgentDataType.DeviceInventoryData:
                    agentRestRequest.EventId = "{5AE23EA3-2E92-4851-9BEE-17A98FE23174}";
                    break;
                case AgentDataType.DeviceHealthData:
                    agentRestRequest.EventId = "{1440E7FF-7926-4FE2-8B45-AC7DDE358C5A}";
                    break;
                case AgentDataType.Heartbeat:
                    agentRestRequest.EventId = "{595C9A02-EC0B-44F5-AFAB-5FBAD442ACA1}";
                    break;
                default:
                    agentRestRequest.EventId = "";
                    break;
            }
            agentRestRequest.RestMethod = Method.POST;
            agentRestRequest.Payload = JsonConvert.SerializeObject(new AgentDataPost(listAgentData));

            // The returned task is not awaited, so failures inside the queueing call are not seen
            // by this caller.
            _restManager.QueueRequestAsync(agentRestRequest);
        }

        /// <summary>
        /// Retrieve info about this plugin.
        /// </summary>
        /// <returns></returns>
        public override AgentPluginInfo GetAgentPluginInfo()
        {
            var pluginInfo = new AgentPluginInfo();

            // The lock keeps _managerState consistent with the state transitions made in
            // SetManagerState while this snapshot is built.
            lock (_syncObject)
            {
                pluginInfo.PluginName = PluginName;
                pluginInfo.PluginGuid = PluginGuid;
                pluginInfo.PluginVersion = _pluginFileVersion;

                pluginInfo.PluginDescription = Resources.Resources.PluginDescriptionRestAgentDataHandler;
                pluginInfo.PluginApiVersion = PluginVersion;
                pluginInfo.PluginState = GetManagerStateString(_managerState);
                // PluginEnabled and PoliciesEnforced are always reported as true, whatever the
                // manager state is.
                pluginInfo.PluginEnabled = true;
                pluginInfo.PoliciesEnforced = true;
            }

            return pluginInfo;
        }

        /// <summary>
        /// Any value not listed below maps to the "unknown" resource string.
        /// </summary>
        private static string GetManagerStateString(ManagerState state)
        {
            switch (state)
            {
                case ManagerState.Active:
                    return Resources.Resources.ManagerStateActive;
                case ManagerState.Stopped:
                    return Resources.Resources.ManagerStateStopped;
                case ManagerState.Starting:
                    return Resources.Resources.ManagerStateStarting;
                case ManagerState.NoRestManager:
                    return Resources.Resources.ManagerStateNoRestManager;

                default:
                    return Resources.Resources.ManagerStateUnknown;
            }
        }

        /// <summary>
        /// public enumeration describing manager state.
        /// </summary>
        public enum ManagerState
        {
            /// <summary>
            /// The rest manager is stopped.
            /// </summary>
            Stopped,
            /// <summary>
            /// The plugin is starting.
            /// </summary>
            Starting,
            /// <summary>
            /// The rest manager plugin is missing.
            /// </summary>
            NoRestManager,
            /// <summary>
            /// The plugin is running.
            /// </summary>
            Active
        }

        /// <summary>
        /// Called after plugin has finished loading all plugins.
        /// </summary>
        protected override void OnPluginStarting()
        {
            // find the IRestManager
            SetManagerState(ManagerState.Starting);

            // The rest manager is looked up only at this point, after all plugins have loaded,
            // because it may be provided by another plugin.
            _restManager = _agent.FindPluginByType(typeof(IRestManager)) as IRestManager;

            if (_restManager == null)
            {
                Log?.Error("OnPluginStarting - Missing RestManager");
                // The plugin stays loaded without a rest manager, so Handle and HandleRawData will
                // fail if they are called in this state.
                SetManagerState(ManagerState.NoRestManager);
                return;
            }

            SetManagerState(ManagerState.Active);
        }

        protected override void OnPluginStopping()
        {
            Log?.Trace("OnPluginStopping: Stopping plugin.");
            SetManagerState(ManagerState.Stopped);
        }

        private void SetManagerState(ManagerState state)
        {
            lock (_syncObject)
            {
                // Repeated transitions to the same state are ignored, so listeners are notified
                // only on a real change.
                if (_managerState == state) // do nothing
                    return;

                switch (state)
                {
                    case ManagerState.Active:
                        Log?.Info(Resources.Resources.logMsgManagerStateActive);
                        break;
                    case ManagerState.Starting:
                        Log?.Info(Resources.Resources.logMsgManagerStateStarting);
                        break;
                    case ManagerState.Stopped:
                        Log?.Info(Resources.Resources.logMsgManagerStateStopped);
                        break;
                    case ManagerState.NoRestManager:
                        Log?.Info(Resources.Resources.logMsgManagerStateNoRestManager);
                        break;
                }

                // The state is stored before NotifyPluginStateChanged is called, so a listener
                // that calls GetAgentPluginInfo sees the new state. That call takes the same lock,
                // and the lock is re-entrant when it happens on the same thread.
                _managerState = state;
                _agent.NotifyPluginStateChanged();
            }
        }
    }
}
