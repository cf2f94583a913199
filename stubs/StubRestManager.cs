// Stand-in for the agent's rest manager plugin, which uploads requests to the service: it keeps
// every queued request in order instead.
using System.Collections.Generic;
using System.Threading.Tasks;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;

namespace Stubs
{
    public class StubRestManager : IRestManager
    {
        /// <summary>
        /// The queued requests, oldest first.
        /// </summary>
        public List<AgentRestRequest> Requests { get; } = new List<AgentRestRequest>();

        public Task QueueRequestAsync(AgentRestRequest request)
        {
            Requests.Add(request);
            return Task.CompletedTask;
        }
    }
}
