// Stand-in of the maker's library: visualizer instances (DTOs and the remote manager over the content service).
using System;
using System.Collections.Generic;
using System.Net.Http;
using DotNetNuke.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Welsatix.StructuredContent.Library.Components.Helpers;
using Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto;

namespace Welsatix.StructuredContent.Library.Components.VisualizerInstances.Dto
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum VisualizerType
    {
        Basic,
        List,
        ListAndDetailsPage,
        Detail,
        ContentReferenced
    }

    public class VisualizerInstanceCreation
    {
        public VisualizerType Type { get; set; }
        public string VisualizerId { get; set; }
        public string DetailsVisualizerId { get; set; }
        public List<string> ContentItemIds { get; set; }
        public string ContentItemQuery { get; set; }
        public List<string> ReferencedContentItemIds { get; set; }
        public bool DynamicFilteringEnabled { get; set; }
        public bool PagingEnabled { get; set; }
    }

    public class VisualizerInstance : VisualizerInstanceCreation
    {
        public string Id { get; set; }

        public override string ToString()
        {
            return $"VisualizerInstance {Id} (Type: {Type}, VisualizerId: {VisualizerId}, DetailsVisualizerId: {DetailsVisualizerId})";
        }
    }
}

namespace Welsatix.StructuredContent.Library.Components.VisualizerInstances
{
    public interface IVisualizerInstancesRemoteManager
    {
        VisualizerInstance Get(int portalId, int userId, string visualizerInstanceId);
        VisualizerInstance Upsert(int portalId, int userId, string previousVisualizerInstanceId, VisualizerInstanceCreation request);
    }

    public class VisualizerInstancesRemoteRetryManager : ServiceLocator<IVisualizerInstancesRemoteManager, VisualizerInstancesRemoteRetryManager>, IVisualizerInstancesRemoteManager
    {
        protected override Func<IVisualizerInstancesRemoteManager> GetFactory()
        {
            return () => new VisualizerInstancesRemoteRetryManager();
        }

        public VisualizerInstance Get(int portalId, int userId, string visualizerInstanceId)
        {
            return ContentApi.Call<VisualizerInstance>(portalId, userId, HttpMethod.Get, "api/VisualizerInstances/" + Uri.EscapeDataString(visualizerInstanceId));
        }

        /// <summary>Updates the previous instance when the service still has it, else creates a new one.</summary>
        public VisualizerInstance Upsert(int portalId, int userId, string previousVisualizerInstanceId, VisualizerInstanceCreation request)
        {
            var query = HttpClientHelper.GetQueryString(new { previousVisualizerInstanceId });
            return ContentApi.Call<VisualizerInstance>(portalId, userId, HttpMethod.Post, "api/VisualizerInstances?" + query, request);
        }
    }
}
