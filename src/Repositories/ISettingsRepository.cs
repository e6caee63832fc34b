/*
 * Contract for saving, reading and removing per-module Settings; reads come either by module id or
 * from a Hashtable of module settings.
 */
using System.Collections;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;

namespace Welsatix.StructuredContent.Visualizer.Components.Repositories
{
    // Store/Retrieve settings from WELSATIX's database
    public interface ISettingsRepository
    {
        void SetSettings(int moduleId, Settings settings);

        Settings GetSettings(int moduleId);

        Settings GetSettings(Hashtable moduleSettings);

        void RemoveSettings(int moduleId);
    }
}
