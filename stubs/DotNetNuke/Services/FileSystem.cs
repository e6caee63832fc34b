// Stand-in of the host platform: portal folders and files (tables Folders, Files; files under ~/Portals/{portalId}/{folderPath}).
using System;
using System.Collections.Generic;
using System.IO;
using DotNetNuke.Common;
using DotNetNuke.ComponentModel;
using DotNetNuke.Data;

namespace DotNetNuke.Services.FileSystem
{
    public interface IFileInfo
    {
        int FileId { get; }
        string FileName { get; }
        string Extension { get; }
        int FolderId { get; }
        string Folder { get; }
        int PortalId { get; }
        int Size { get; }
        DateTime LastModifiedOnDate { get; }
    }

    public interface IFolderInfo
    {
        int FolderID { get; }
        string FolderPath { get; }
        int PortalID { get; }
    }

    public class FileInfo : IFileInfo
    {
        public int FileId { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public int FolderId { get; set; }

        /// <summary>The folder path ("" = portal root, else "a/b/").</summary>
        public string Folder { get; set; }
        public int PortalId { get; set; }
        public int Size { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
    }

    public class FolderInfo : IFolderInfo
    {
        public int FolderID { get; set; }
        public string FolderPath { get; set; }
        public int PortalID { get; set; }
    }

    public interface IFolderManager
    {
        IFolderInfo GetFolder(int folderId);
        IFolderInfo GetFolder(int portalId, string folderPath);
        IEnumerable<IFileInfo> GetFiles(IFolderInfo folder);
    }

    public class FolderManager : ComponentBase<IFolderManager, FolderManager>, IFolderManager
    {
        internal const string SelectFile = "SELECT f.*, d.FolderPath AS Folder FROM Files f JOIN Folders d ON d.FolderID = f.FolderID ";

        public IFolderInfo GetFolder(int folderId)
        {
            return Db.One<FolderInfo>("SELECT * FROM Folders WHERE FolderID = @p0", folderId);
        }

        /// <summary>"" is the portal root (its row is made on first use); other paths are kept as "a/b/".</summary>
        public IFolderInfo GetFolder(int portalId, string folderPath)
        {
            folderPath = (folderPath ?? "").Replace('\\', '/').Trim('/');
            folderPath = folderPath.Length == 0 ? "" : folderPath + "/";
            // The portal root row is inserted here when it is missing; DNN's
            // FolderManager.GetFolder only looks a folder up and gives null when none is found.
            if (folderPath.Length == 0)
            {
                Db.Execute("INSERT IGNORE INTO Folders (PortalID, FolderPath) VALUES (@p0, '')", portalId);
            }

            return Db.One<FolderInfo>("SELECT * FROM Folders WHERE PortalID = @p0 AND FolderPath = @p1", portalId, folderPath);
        }

        public IEnumerable<IFileInfo> GetFiles(IFolderInfo folder)
        {
            return Db.List<FileInfo>(SelectFile + "WHERE f.FolderID = @p0 ORDER BY f.FileName", folder.FolderID);
        }
    }

    public interface IFileManager
    {
        IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent);
        string GetUrl(IFileInfo file);
    }

    public class FileManager : ComponentBase<IFileManager, FileManager>, IFileManager
    {
        /// <summary>Writes (or overwrites) the file in the folder and records it in Files.</summary>
        public IFileInfo AddFile(IFolderInfo folder, string fileName, Stream fileContent)
        {
            // The file is written with no check of its extension against the host's list of
            // allowed extensions; DNN's FileManager refuses a disallowed extension by throwing an
            // exception.
            fileName = Path.GetFileName(fileName);
            var directory = Globals.MapPath("~/Portals/" + folder.PortalID + "/" + folder.FolderPath);
            Directory.CreateDirectory(directory);
            long size;
            using (var file = File.Create(Path.Combine(directory, fileName)))
            {
                fileContent.CopyTo(file);
                size = file.Length;
            }

            Db.Execute("INSERT INTO Files (PortalID, FolderID, FileName, Extension, Size, LastModifiedOnDate) VALUES (@p0, @p1, @p2, @p3, @p4, @p5) " +
                       "ON DUPLICATE KEY UPDATE Size = @p4, LastModifiedOnDate = @p5",
                folder.PortalID, folder.FolderID, fileName, Path.GetExtension(fileName).TrimStart('.'), size, DateTime.Now);
            return Db.One<FileInfo>(FolderManager.SelectFile + "WHERE f.FolderID = @p0 AND f.FileName = @p1", folder.FolderID, fileName);
        }

        public string GetUrl(IFileInfo file)
        {
            return Globals.ResolveUrl("~/Portals/" + file.PortalId + "/" + file.Folder + Uri.EscapeDataString(file.FileName));
        }
    }
}
