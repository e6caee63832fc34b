/*
 * Handles module lifecycle events and reacts only to modules whose definition name equals the
 * visualizer module name. Creating or removing such a module clears the URL provider's cache for
 * its tab. Deleting one removes its visualizer instances for a portal. That portal is taken from
 * the module's own portal, then its owner portal, then the current portal settings. Both
 * collaborators are taken from their service locators when the handler is constructed.
 */
using System;
using System.ComponentModel.Composition;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Framework;
using DotNetNuke.Services.Exceptions;
using Welsatix.StructuredContent.Visualizer.Components.Common;
using Welsatix.StructuredContent.Visualizer.Components.UrlProvider;

namespace Welsatix.StructuredContent.Visualizer.Components.Integrations
{
    [Export(typeof(IModuleEventHandler))]
    public class ModuleEventHandler : IModuleEventHandler
    {
        private readonly IUrlProviderController _urlProviderController;
        private readonly IVisualizerManager _visualizerManager;
        public ModuleEventHandler()
        {
            _urlProviderController = ServiceLocator<IUrlProviderController, UrlProviderController>.Instance;
            _visualizerManager = ServiceLocator<IVisualizerManager, VisualizerManager>.Instance;
        }

        public void ModuleCreated(object sender, ModuleEventArgs args)
        {
            // Every other module type returns here, so cache clearing and instance deletion only
            // ever run for visualizer modules.
            if (!IsVisualizer(args.Module))
                return;

            _urlProviderController.ClearTabCache(args.Module.TabID);
        }

        public void ModuleUpdated(object sender, ModuleEventArgs args)
        {
        }

        public void ModuleRemoved(object sender, ModuleEventArgs args)
        {
            if (!IsVisualizer(args.Module))
                return;

            _urlProviderController.ClearTabCache(args.Module.TabID);
        }

        public void ModuleDeleted(object sender, ModuleEventArgs args)
        {
            if (!IsVisualizer(args.Module))
                return;

            // Failures in removing the instances are logged and not rethrown, so the event raiser
            // never sees them.
            try
            {
                var moduleId = args.Module.ModuleID;
                var portalId = GetPortalId(args);

                _visualizerManager.DeleteVisualizerInstances(moduleId, portalId);
            }
            catch (Exception e)
            {
                DotNetNuke.Services.Exceptions.Exceptions.LogException(e);
            }
        }

        /// <summary>
        /// Null.NullInteger is DNN's -1 sentinel, so a field counts only when it is 0 or above. For
        /// example, PortalID -1 with OwnerPortalID 3 gives 3. When both are -1, the portal comes
        /// from the current request's PortalSettings.
        /// </summary>
        private static int GetPortalId(ModuleEventArgs args)
        {
            if (args.Module.PortalID > Null.NullInteger)
                return args.Module.PortalID;
            if (args.Module.OwnerPortalID > Null.NullInteger)
                return args.Module.OwnerPortalID;
            return PortalSettings.Current.PortalId;
        }

        private static bool IsVisualizer(ModuleInfo module)
        {
            // A null module counts as not a visualizer rather than failing.
            if (module == null)
                return false;
            return module.ModuleDefinition.DefinitionName == Constants.ModuleName;
        }
    }
}
