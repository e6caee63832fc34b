/*
 * On application start, registers a StructuredContentListener and an OptIn in the IoC container,
 * under the names "VisualizerListener" and "VisualizerOptIn", so other components can look them up
 * by interface and name. Application end does nothing.
 */
using Welsatix.StructuredContent.Library.Components.Notifier;
using Welsatix.StructuredContent.Library.Components.OptIn;
using Welsatix.StructuredContent.Visualizer.Components.Integrations;
using Welsatix.Common;
using Welsatix.Components.Events;
using Welsatix.Components.Events.Attributes;

namespace Welsatix.StructuredContent.Visualizer.Components.Events
{
    [IgnoreVersionMatchCheck]
    public class AppLifecycleEvents : IAppLifecycleEvents
    {
        public void ApplicationBegin()
        {
            RegisterListeners();
        }

        private void RegisterListeners()
        {
            // Each registration creates a single instance, once per application start.
            IocUtil.RegisterComponentInstance<IStructuredContentListener>("VisualizerListener", new StructuredContentListener());
            IocUtil.RegisterComponentInstance<IOptIn>("VisualizerOptIn", new OptIn());
        }

        public void ApplicationEnd()
        {
        }
    }
}
