// Stand-in of the maker's library: structured content change notifications and the service passing them to listeners.
using System;
using DotNetNuke.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Welsatix.Common;
using Welsatix.StructuredContent.Library.Components.Notifier.Dto;

namespace Welsatix.StructuredContent.Library.Components.Notifier.Dto
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum StructuredContentChangeNotificationAction
    {
        CreateOrUpdate,
        Encrypt,
        Delete,
        Updated,
        Deleted
    }

    public class StructuredContentChangeParameters
    {
        public string OldSlug { get; set; }
        public string NewSlug { get; set; }
    }

    public class StructuredContentChangeNotification
    {
        public int PortalId { get; set; }
        public StructuredContentChangeNotificationAction Action { get; set; }
        public string ContentItemId { get; set; }
        public string ContentTypeId { get; set; }
        public string VisualizerId { get; set; }
        public string VisualizerInstanceId { get; set; }
        public StructuredContentChangeParameters Parameters { get; set; }
    }
}

namespace Welsatix.StructuredContent.Library.Components.Notifier
{
    public interface IStructuredContentListener
    {
        void Notify(StructuredContentChangeNotification notification);
    }

    public interface IStructuredContentNotifierService
    {
        void Notify(StructuredContentChangeNotification notification);
    }

    public class StructuredContentNotifierService : ServiceLocator<IStructuredContentNotifierService, StructuredContentNotifierService>, IStructuredContentNotifierService
    {
        protected override Func<IStructuredContentNotifierService> GetFactory()
        {
            return () => new StructuredContentNotifierService();
        }

        public void Notify(StructuredContentChangeNotification notification)
        {
            foreach (var listener in IocUtil.GetInstanceContracts<IStructuredContentListener>())
            {
                listener.Notify(notification);
            }
        }
    }
}
