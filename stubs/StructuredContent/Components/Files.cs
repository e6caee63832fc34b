// Stand-in of the maker's library: file upload into the portal root and the file browser lists.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DotNetNuke.Framework;
using DotNetNuke.Services.FileSystem;

namespace Welsatix.Components
{
    public interface IFileUploadService
    {
        IFileInfo UploadFile(int portalId, string fileName, Stream stream);
    }

    public class FileUploadService : ServiceLocator<IFileUploadService, FileUploadService>, IFileUploadService
    {
        protected override Func<IFileUploadService> GetFactory()
        {
            return () => new FileUploadService();
        }

        public IFileInfo UploadFile(int portalId, string fileName, Stream stream)
        {
            var rootFolder = FolderManager.Instance.GetFolder(portalId, "");
            return FileManager.Instance.AddFile(rootFolder, fileName, stream);
        }
    }
}

namespace Welsatix.Components.Controllers
{
    public interface IFileBrowserController
    {
        object GetDocuments(int portalId, int folderId, string keyword, bool loadRecent);
        object GetImages(int portalId, int folderId, string keyword, bool loadRecent);
    }

    public class FileBrowserController : ServiceLocator<IFileBrowserController, FileBrowserController>, IFileBrowserController
    {
        private static readonly string[] ImageExtensions = { "jpg", "jpeg", "png", "gif", "svg", "webp" };

        protected override Func<IFileBrowserController> GetFactory()
        {
            return () => new FileBrowserController();
        }

        public object GetDocuments(int portalId, int folderId, string keyword, bool loadRecent)
        {
            return GetFiles(portalId, folderId, keyword, loadRecent, false);
        }

        public object GetImages(int portalId, int folderId, string keyword, bool loadRecent)
        {
            return GetFiles(portalId, folderId, keyword, loadRecent, true);
        }

        private static object GetFiles(int portalId, int folderId, string keyword, bool loadRecent, bool images)
        {
            var folder = folderId > 0 ? FolderManager.Instance.GetFolder(folderId) : FolderManager.Instance.GetFolder(portalId, "");
            if (folder == null || folder.PortalID != portalId)
            {
                return new List<object>();
            }

            IEnumerable<IFileInfo> files = FolderManager.Instance.GetFiles(folder)
                .Where(f => IsImage(f) == images)
                .Where(f => string.IsNullOrEmpty(keyword) || f.FileName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
            if (loadRecent)
            {
                files = files.OrderByDescending(f => f.LastModifiedOnDate);
            }

            return files.Select(f => new
            {
                f.FileId,
                f.FileName,
                Url = FileManager.Instance.GetUrl(f),
                f.Size,
                f.LastModifiedOnDate
            }).ToList();
        }

        private static bool IsImage(IFileInfo file)
        {
            var extension = (file.Extension ?? Path.GetExtension(file.FileName) ?? "").TrimStart('.').ToLowerInvariant();
            return ImageExtensions.Contains(extension);
        }
    }
}
