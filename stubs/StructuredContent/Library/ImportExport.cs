// Stand-in of the maker's library: remote export/import of visualizer instances and the per-thread import/export flags.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using DotNetNuke.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Welsatix.StructuredContent.Library.Components.Helpers;
using Welsatix.StructuredContent.Library.Components.ImportExport.Remote.Dto;

namespace Welsatix.StructuredContent.Library.Components.ImportExport.Remote.Dto
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ExportType
    {
        ExportVisualizerInstances
    }

    public class ExportRequest
    {
        public string VisualizerInstanceId { get; set; }
        public ExportType Type { get; set; }
    }

    public class ImportRequest
    {
        public string ExportToken { get; set; }
        public bool OverwriteCollisions { get; set; }
    }

    public class ProcessStatus
    {
        public bool IsCompleted { get; set; }
        public List<string> ErrorMessages { get; set; }
    }
}

namespace Welsatix.StructuredContent.Library.Components.ImportExport.Remote
{
    public interface IImportExportService
    {
        string Export(int portalId, ExportRequest request);
        ProcessStatus CheckExport(int portalId, string exportToken);
        string Import(int portalId, ImportRequest request);
        ProcessStatus CheckImport(int portalId, string importToken);
    }

    /// <summary>Starts and follows export/import processes on the content service as the current user.</summary>
    public class RetryImportExportService : ServiceLocator<IImportExportService, RetryImportExportService>, IImportExportService
    {
        protected override Func<IImportExportService> GetFactory()
        {
            return () => new RetryImportExportService();
        }

        public string Export(int portalId, ExportRequest request)
        {
            return ContentApi.CallAsCurrentUser<TokenAnswer>(portalId, HttpMethod.Post, "api/ImportExport/Export", request).Token;
        }

        public ProcessStatus CheckExport(int portalId, string exportToken)
        {
            return ContentApi.CallAsCurrentUser<ProcessStatus>(portalId, HttpMethod.Get, "api/ImportExport/Export/" + Uri.EscapeDataString(exportToken));
        }

        public string Import(int portalId, ImportRequest request)
        {
            return ContentApi.CallAsCurrentUser<TokenAnswer>(portalId, HttpMethod.Post, "api/ImportExport/Import", request).Token;
        }

        public ProcessStatus CheckImport(int portalId, string importToken)
        {
            return ContentApi.CallAsCurrentUser<ProcessStatus>(portalId, HttpMethod.Get, "api/ImportExport/Import/" + Uri.EscapeDataString(importToken));
        }
    }
}

namespace Welsatix.StructuredContent.Library.Components.ImportExport
{
    public interface IImportExportExecutionContext
    {
        bool GetContentLibraryExport();
        bool GetContentLibraryImport();
    }

    /// <summary>Reads per-thread flags telling whether a content library export or import runs on this thread.</summary>
    public class ImportExportExecutionContext : ServiceLocator<IImportExportExecutionContext, ImportExportExecutionContext>, IImportExportExecutionContext
    {
        protected override Func<IImportExportExecutionContext> GetFactory()
        {
            return () => new ImportExportExecutionContext();
        }

        public bool GetContentLibraryExport()
        {
            return GetFlag("ContentLibraryExport");
        }

        public bool GetContentLibraryImport()
        {
            return GetFlag("ContentLibraryImport");
        }

        private static bool GetFlag(string slotName)
        {
            var value = Thread.GetData(Thread.GetNamedDataSlot(slotName));
            return value != null && value.ToString() == bool.TrueString;
        }
    }
}
