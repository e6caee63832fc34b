// Stand-in of the maker's library: basic info of content types and visualizers from the content service.
using System;
using System.Net.Http;
using DotNetNuke.Framework;
using Welsatix.StructuredContent.Library.Components.ContentTypes.Dto;
using Welsatix.StructuredContent.Library.Components.Helpers;
using Welsatix.StructuredContent.Library.Components.Visualizers.Dto;

namespace Welsatix.StructuredContent.Library.Components.ContentTypes.Dto
{
    public class ContentTypeBasicInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsSystem { get; set; }
    }
}

namespace Welsatix.StructuredContent.Library.Components.Visualizers.Dto
{
    public class VisualizerBasicInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsSystem { get; set; }
    }
}

namespace Welsatix.StructuredContent.Library.Components.ContentTypes
{
    public interface IContentTypesRemoteManager
    {
        ContentTypeBasicInfo GetBasicInfo(int portalId, int userId, string contentTypeId);
        ContentTypeBasicInfo GetBasicInfoByName(int portalId, int userId, string name);
    }

    /// <summary>Both lookups give null when the service does not know the content type.</summary>
    public class ContentTypesRemoteRetryManager : ServiceLocator<IContentTypesRemoteManager, ContentTypesRemoteRetryManager>, IContentTypesRemoteManager
    {
        protected override Func<IContentTypesRemoteManager> GetFactory()
        {
            return () => new ContentTypesRemoteRetryManager();
        }

        public ContentTypeBasicInfo GetBasicInfo(int portalId, int userId, string contentTypeId)
        {
            return ContentApi.Call<ContentTypeBasicInfo>(portalId, userId, HttpMethod.Get, $"api/ContentTypes/{Uri.EscapeDataString(contentTypeId)}/BasicInfo", nullOnNotFound: true);
        }

        public ContentTypeBasicInfo GetBasicInfoByName(int portalId, int userId, string name)
        {
            return ContentApi.Call<ContentTypeBasicInfo>(portalId, userId, HttpMethod.Get, "api/ContentTypes/BasicInfo?" + HttpClientHelper.GetQueryString(new { name }), nullOnNotFound: true);
        }
    }
}

namespace Welsatix.StructuredContent.Library.Components.Visualizers
{
    public interface IVisualizersRemoteManager
    {
        VisualizerBasicInfo GetBasicInfo(int portalId, int userId, string visualizerId);
        VisualizerBasicInfo GetBasicInfoByName(int portalId, int userId, string name);
    }

    /// <summary>Both lookups give null when the service does not know the visualizer.</summary>
    public class VisualizersRemoteRetryManager : ServiceLocator<IVisualizersRemoteManager, VisualizersRemoteRetryManager>, IVisualizersRemoteManager
    {
        protected override Func<IVisualizersRemoteManager> GetFactory()
        {
            return () => new VisualizersRemoteRetryManager();
        }

        public VisualizerBasicInfo GetBasicInfo(int portalId, int userId, string visualizerId)
        {
            return ContentApi.Call<VisualizerBasicInfo>(portalId, userId, HttpMethod.Get, $"api/Visualizers/{Uri.EscapeDataString(visualizerId)}/BasicInfo", nullOnNotFound: true);
        }

        public VisualizerBasicInfo GetBasicInfoByName(int portalId, int userId, string name)
        {
            return ContentApi.Call<VisualizerBasicInfo>(portalId, userId, HttpMethod.Get, "api/Visualizers/BasicInfo?" + HttpClientHelper.GetQueryString(new { name }), nullOnNotFound: true);
        }
    }
}
