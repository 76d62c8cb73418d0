/*
 * File storage for uploads under one folder: the configured UploadFolder when set, otherwise
 * App_Data/upload under the web root. Every method resolves its paths through GetUploadFolder,
 * writing incoming streams or form files, reading stored files back into memory and copying
 * between names. The folder must already exist, as nothing here creates it.
 */
using obsaLin.ITSMPortal.Models.Settings;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Jaldania.ITSMPortal.Shared.Helpers;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    public class FileHelper : IFileHelper
    {
        private IHostingEnvironment _hostingEnv;
        private ITSMPortalSettings _portalSettings;

        public FileHelper(IHostingEnvironment env, IOptions<ITSMPortalSettings> optionsAccessor)
        {
            _hostingEnv = env;
            _portalSettings = optionsAccessor.Value;
        }

        public void CopyStreamToFile(Stream inputStream, string fileName)
        {
            string targetPath = Path.Combine(GetUploadFolder(),fileName);

            if (inputStream == null)
            {
                throw new ArgumentException("This attachment can not be copied because is has no content", nameof(inputStream));
            }

            // File.Create overwrites an existing file of the same name.
            using (var fileToWriteTo = File.Create(targetPath))
            {
                inputStream.CopyTo(fileToWriteTo);
                fileToWriteTo.Flush();
            }
        }

        public void SaveFiles(IFormCollection form)
        {
            long size = 0;

            IFormFileCollection files = form.Files;

            foreach (IFormFile file in files)
            {
                // The client-sent file name, with quotes trimmed, is the default stored name.
                var filename = ContentDispositionHeaderValue
                                .Parse(file.ContentDisposition)
                                .FileName
                                .Value
                                .Trim('"');

                // When the form has an "id" field, its value replaces the name for each file in
                // the form.
                if (form.ContainsKey("id"))
                {
                    filename = (string)form["id"];
                }

                // Path.GetFileName keeps only the last segment, so "a/b/report.pdf" becomes
                // "report.pdf" and the file lands directly in the upload folder.
                filename = Path.Combine(GetUploadFolder(), Path.GetFileName(filename));

                size += file.Length;
                using (var fileToWriteTo = File.Create(filename))
                {
                    file.CopyTo(fileToWriteTo);
                    fileToWriteTo.Flush();
                }
            }
        }

        public string GetUploadFolder()
        {
            if (string.IsNullOrEmpty(_portalSettings.UploadFolder))
            {
                // With no UploadFolder configured, web root "/site/wwwroot" gives
                // "/site/wwwroot/App_Data/upload".
                return Path.Combine(_hostingEnv.WebRootPath, "App_Data", "upload");
            }
            else
            {
                return _portalSettings.UploadFolder;
            }
        }

        public string GetPathForUpload(string fileName)
        {
            return Path.Combine(GetUploadFolder(), fileName);
        }

        /// <summary>
        /// Reads the file named by the id in "D" format (hyphenated hex). The returned stream is
        /// rewound to its start. A missing file throws from OpenRead.
        /// </summary>
        public MemoryStream GetUploadedFileContent(Guid emoId)
        {
            using (Tracer tracer = new Tracer(emoId))
            {
                string filePath = Path.Combine(GetUploadFolder(), emoId.ToString("D"));
                FileInfo file = new FileInfo(filePath);

                using (FileStream fileStream = file.OpenRead())
                {
                    MemoryStream memoryStream = new MemoryStream();
                    fileStream.CopyTo(memoryStream);
                    // The caller owns and disposes the returned stream; the file stream is closed
                    // before returning.
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }
        }

        public void CopyFile(string oldFileName, string newFileName)
        {
            string oldFilePath = Path.Combine(GetUploadFolder(), oldFileName);
            string newFilePath = Path.Combine(GetUploadFolder(), newFileName);

            FileInfo oldFile = new FileInfo(oldFilePath);

            // A missing source raises FileNotFoundException carrying the bare name, not the full
            // path.
            if (!oldFile.Exists)
            {
                throw new FileNotFoundException(oldFileName);
            }

            // CopyTo without overwrite throws IOException if the target name already exists.
            oldFile.CopyTo(newFilePath);
        }
    }
}
