/*
 * Saves uploaded form files to disk under paths from the SDK file helper and returns a new Guid
 * per file, in form order. RemoveUploaded removes one stored upload by that Guid through the SDK
 * service. The class is marked AllowAnonymousIfEnabled.
 */
namespace obsaLin.ITSMPortal.Controllers.Shared
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http.Headers;

    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;

    using obsaLin.ITSMPortal.Models.SDK;
    using Helpers.Security;

    #endregion using
    [AllowAnonymousIfEnabled]
    public class UploadController : Controller
    {
        private ISdkService sdkService;
        private IHostingEnvironment env;

        public UploadController(ISdkService sdkService, IHostingEnvironment env)
        {
            this.sdkService = sdkService;
            this.env = env;
        }

        public Guid[] UploadFiles(ICollection<IFormFile> files)
        {
            var guids = new List<Guid>();

            // The raw form files are read, whether or not binding also gave them to the parameter.
            if (this.Request.HasFormContentType)
            {
                var filesContent = this.Request.Form.Files;

                foreach (var file in filesContent)
                {
                    long size = 0;

                    // The client's file name is parsed here but then replaced, so the stored file
                    // is named only by the Guid.
                    var filePath = ContentDispositionHeaderValue.Parse(file.ContentDisposition).FileName.Trim('"');

                    var guid = Guid.NewGuid();

                    filePath = sdkService.FileHelper.GetPathForUpload(guid.ToString());

                    size += file.Length;
                    // File.Create overwrites any existing file at the path; the stream is flushed
                    // and disposed before the Guid is recorded.
                    using (FileStream fs = System.IO.File.Create(filePath))
                    {
                        file.CopyTo(fs);
                        fs.Flush();
                    }

                    guids.Add(guid);
                }
            }

            return guids.ToArray();
        }

        public ActionResult RemoveUploaded(Guid fileId)
        {
            sdkService.RemoveUploadedFile(fileId);

            // Answers 200 once the removal call returns; exceptions from it are not caught here.
            return new StatusCodeResult(200);
        }
    }
}
