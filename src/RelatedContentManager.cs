/*
 * Finds the detail-style visualizer on a page and reports which visualizer instance and content
 * type it is linked to. Module ids come from the modules repository and are filtered by the
 * visualizer type stored in each module's latest version settings. The relationship items of the
 * first match's latest version then supply the two ids. When nothing matches, both ids come back
 * null instead of an exception being thrown.
 */
namespace Welsatix.StructuredContent.Visualizer.Components
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Entities;
    using Welsatix.StructuredContent.Visualizer.Components.Repositories;
    using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
    using DotNetNuke.Framework;
    using Settings = Entities.Settings;
    
    /// <summary>
    /// Gets structured content details and visualizer related information
    /// </summary>
    public class RelatedContentManager : ServiceLocator<IRelatedContentManager, RelatedContentManager>, IRelatedContentManager
    {
        private readonly IModulesRepository _modulesRepository;
        private readonly IRelationshipRepository _relationshipRepository;
        private readonly IVersionManager _versionManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="RelatedContentManager"/> class.
        /// </summary>
        public RelatedContentManager()
        {
            this._modulesRepository = ServiceLocator<IModulesRepository, ModulesRepository>.Instance;
            this._relationshipRepository = ServiceLocator<IRelationshipRepository, RelationshipRepository>.Instance;
            this._versionManager = ServiceLocator<IVersionManager, VersionManager>.Instance;
        }

        /// <inheritdoc />
        protected override Func<IRelatedContentManager> GetFactory()
        {
            // Factory the service locator base uses to create an instance, giving a new manager
            // that resolves its own repositories.
            return () => new RelatedContentManager();
        }

        /// <summary>
        /// Gets the visualizer settings of the first Detail Visualizer that has relationships.
        /// </summary>
        /// <param name="tabId">The tab identifier.</param>
        /// <returns>
        /// The settings of the first detail visualizer that has relationships in a given Tab Id.
        /// </returns>
        public Settings GetFirstDetailVisualizerSettings(int tabId)
        {
            // Starts empty so that the returned Settings has null ids when no module qualifies.
            IEnumerable<Item> items = new List<Item>();

            // FirstOrDefault on module ids yields 0 when no id passes the check, and the next test
            // treats 0 as not found; evaluation stops at the first match, so only modules up to
            // that one have their settings read.
            var moduleId =
                this._modulesRepository
                    .GetDetailVisualizerModuleIdsOnTab(tabId)
                    .FirstOrDefault(this.IsLastVersionRelationships);

            if (moduleId != 0)
            {
                // Items are loaded for the latest version, the same kind of version whose settings
                // the predicate inspected.
                var version = this._versionManager.GetLatestVersion(moduleId);
                items = this._relationshipRepository.GetItemsByModuleIdVersion(moduleId, version);
            }

            // Each id is taken from the first item of its type and converted to a string; when no
            // item of a type exists, the null-conditional access leaves that id null.
            return new Settings
            {
                VisualizerInstanceId = items.FirstOrDefault(i => i.Type == ItemTypes.VisualizerInstance.ToString())?.ItemId.ToString(),
                ContentTypeId = items.FirstOrDefault(i => i.Type == ItemTypes.ContentType.ToString())?.ItemId.ToString()
            };
        }

        /// <summary>
        /// Only the visualizer type in the latest version's settings decides the result: Detail and
        /// ListAndDetailsPage pass, while other types and missing settings fail.
        /// </summary>
        private bool IsLastVersionRelationships(int moduleId)
        {
            var version = this._versionManager.GetLatestVersion(moduleId);
            var settings = this._versionManager.GetVersionSettings(moduleId, version, null);
            return settings != null && (settings.VisualizerType == Library.Components.VisualizerInstances.Dto.VisualizerType.Detail || settings.VisualizerType == Library.Components.VisualizerInstances.Dto.VisualizerType.ListAndDetailsPage);
        }
    }
}
