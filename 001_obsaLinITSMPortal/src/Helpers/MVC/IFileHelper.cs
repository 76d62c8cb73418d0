using Microsoft.AspNetCore.Http;
using System;
using System.IO;

namespace obsaLin.ITSMPortal.Helpers.MVC
{
    /// <summary>
    /// Define contract for FileHelper
    /// </summary>
    public interface IFileHelper
    {
        /// <summary>
        /// Copy a stream to a file
        /// </summary>
        /// <param name="inputStream">The input stream.</param>
        /// <param name="fileName">The full path for the file to be written to.</param>
        void CopyStreamToFile(Stream inputStream, string fileName);

        /// <summary>
        /// Copy a file to other file.
        /// </summary>
        /// <param name="olfFileName">Source file</param>
        /// <param name="newFileName">Destination file</param>
        void CopyFile(string olfFileName, string newFileName);

        /// <summary>
        /// Save input form files
        /// </summary>
        /// <param name="form">The form with IFormFiles.</param>
        void SaveFiles(IFormCollection form);

        /// <summary>
        /// Gets the upload folder.
        /// </summary>
        /// <returns>Upload path</returns>
        string GetUploadFolder();

        /// <summary>
        /// Gets from upload folder the content of a file (attachment) to be displayed.
        /// </summary>
        /// <param name="emoId">The emo identifier.</param>
        /// <returns>Array of bytes</returns>
        MemoryStream GetUploadedFileContent(Guid emoId);

        /// <summary>
        /// Has no summary, unlike the other members.
        /// </summary>
        string GetPathForUpload(string fileName);
    }
}
