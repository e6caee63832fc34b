/*
 * Exposes Web API endpoints that let an authorized page editor browse the current portal's
 * documents and images and upload a file. The browse actions pass the portal id, folder, keyword
 * and recent flag straight to the file browser controller. Upload reads the multipart body into
 * memory and picks the part named POSTFILE. It hands that part's stream to the upload service,
 * resolves the file URL on the request's synchronization context, and returns JSON labelled
 * text/plain.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Linq;
using DotNetNuke.Framework;
using DotNetNuke.Web.Api;
using System.IO;
using System.Net.Http.Headers;
using System.Threading;
using Welsatix.Components;
using DotNetNuke.Entities.Portals;
using Welsatix.Components.Controllers;
using DotNetNuke.Services.FileSystem;
using DotNetNuke.Web.Api.Internal;

namespace Welsatix.StructuredContent.Visualizer.Services
{
    [DnnAuthorize]
    [DnnPageEditor]
    [DnnExceptionFilter]
    public class FileUploadController : DnnApiController
    {
        private readonly IFileUploadService _fileUploadService = ServiceLocator<IFileUploadService, FileUploadService>.Instance;
        private readonly IFileBrowserController _fileBrowserController = ServiceLocator<IFileBrowserController, FileBrowserController>.Instance;

        [HttpGet]
        public HttpResponseMessage GetDocuments(string keyword, int folderId, bool loadRecent)
        {
            var portalId = PortalSettings.Current.PortalId;

            var files = _fileBrowserController.GetDocuments(portalId, folderId, keyword, loadRecent);

            return Request.CreateResponse(HttpStatusCode.OK, files);
        }

        [HttpGet]
        public HttpResponseMessage GetImages(string keyword, int folderId, bool loadRecent)
        {
            var portalId = PortalSettings.Current.PortalId;

            var files = _fileBrowserController.GetImages(portalId, folderId, keyword, loadRecent);

            return Request.CreateResponse(HttpStatusCode.OK, files);
        }

        [HttpPost]
        public Task<HttpResponseMessage> Upload()
        {
            return UploadFile(_fileUploadService.UploadFile);
        }

        /// <summary>
        /// The upload function receives the portal id, the file name taken from the request, and
        /// the part's stream, and returns the stored file. Its result feeds both the URL lookup and
        /// the response.
        /// </summary>
        private Task<HttpResponseMessage> UploadFile(Func<int, string, Stream, IFileInfo> uploadFunc)
        {
            // Bodies that are not multipart are rejected with 415 before anything is read.
            if (!Request.Content.IsMimeMultipartContent())
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            var provider = new MultipartMemoryStreamProvider();

            // The context and the portal id are captured on the request thread, because the
            // continuation below may run on another thread.
            var synchronizationContext = SynchronizationContext.Current;
            var portalId = PortalSettings.PortalId;

            return Request.Content.ReadAsMultipartAsync(provider).ContinueWith(o =>
            {
                // The header name keeps its quotes, so the part must be named "postfile" in any
                // letter case. Single throws when no part, or more than one part, has that name.
                var filePart = provider.Contents.Single(c => c.Headers.ContentDisposition.Name.ToUpper() == "\"POSTFILE\"");

                // Quotes are stripped from the client file name, and Path.GetFileName drops any
                // directory part. For example, "C:\docs\a.pdf" becomes a.pdf.
                var fileName = Path.GetFileName(filePart.Headers.ContentDisposition.FileName.Replace("\"", ""));
                var fileStream = filePart.ReadAsStreamAsync().Result;

                var file = uploadFunc(portalId, fileName, fileStream);
                var path = "";
                // Send runs GetUrl synchronously on the captured context and waits for it, so path
                // is set before the response is built.
                synchronizationContext.Send(a => path = FileManager.Instance.GetUrl(file), null);

                return GetOkResponse(file, path);
            });
        }

        private HttpResponseMessage GetOkResponse(IFileInfo file, string path)
        {
            // A JSON formatter that also accepts text/plain lets the body be written as JSON while
            // the response is labelled text/plain.
            var formatter = new System.Net.Http.Formatting.JsonMediaTypeFormatter();
            formatter.SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/plain"));

            var result = new
            {
                fileId = file.FileId,
                filename = file.FileName,
                path
            };

            return Request.CreateResponse(HttpStatusCode.OK, result, formatter, "text/plain");
        }
    }
}
