/*
 * Reads the values that a form post holds for one request-offering question. TryGetFormValues
 * works out which form key holds the answer. For attachment questions inside a repeating table, it
 * gathers every key that begins with the question's FormId and keeps only the file names. In all
 * other cases it looks up FormId, adding "[]" for table questions and for attachments.
 * GetAttachmentsData pairs each attachment key's file names, by position, with the GUIDs posted
 * under the matching "fileids_" key.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

#nullable enable

namespace Microsoft.AspNetCore.Http
{
    public static class IFormCollectionHelper
    {
        /// <summary>
        /// Returns false and leaves values empty when no matching key exists. Example: a plain
        /// field with FormId "Q5" outside a table is read from "Q5". The same field inside a table,
        /// or an attachment outside one, is read from "Q5[]".
        /// </summary>
        public static bool TryGetFormValues(this IFormCollection formData, ROQuestion curQuestion, out StringValues values)
        {
            using (Tracer tr = new Tracer())
            {
                bool formsuccessful = false;
                values = StringValues.Empty;
                string strQuestionId = curQuestion.FormId;

                if (curQuestion.IsInsideRepeatingTable)
                {
                    if (curQuestion.ControlTypeEnum == ROControlType.AttachmentField)
                    {
                        // Each repeating-table row posts its own key beginning with FormId, so all
                        // of them are collected. Each value is reduced to its file name, dropping
                        // any directory part.
                        List<string> strQuestionIds = formData.Keys.Where(k => k.StartsWith(strQuestionId)).ToList();

                        if (!strQuestionIds.Any())
                            return false;

                        values = new StringValues(
                            strQuestionIds.Select(k => Path.GetFileName(formData[k].ToString())).ToArray()
                        );

                        return true;
                    }

                    strQuestionId += "[]";
                }
                else
                {
                    if (curQuestion.ControlTypeEnum == ROControlType.AttachmentField)
                    {
                        strQuestionId += "[]";
                    }
                }


                formsuccessful = formData.ContainsKey(strQuestionId);

                if (formsuccessful)
                    values = formData[strQuestionId];

                return formsuccessful;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for non-attachment questions and returns an empty
        /// dictionary when no key with a value is posted. Example: key "Q3[]" with values ["a.pdf",
        /// ""] and "fileids_Q3[]" with [g1, g2] yields {g1: "a.pdf"}. g2 is never parsed because
        /// its file name is empty.
        /// </summary>
        public static Dictionary<Guid, string> GetAttachmentsData(this IFormCollection formData, ROQuestion curQuestion)
        {
            using (Tracer tr = new Tracer())
            {
                if (curQuestion.ControlTypeEnum != ROControlType.AttachmentField)
                    throw new ArgumentOutOfRangeException(nameof(curQuestion));

                var retVal = new Dictionary<Guid, string>();
                string strQuestionId = curQuestion.FormId;

                var questionWithValidValueList = formData.Keys.Where(k => k.StartsWith(strQuestionId) && !String.IsNullOrEmpty(formData[k]));


                if (!questionWithValidValueList.Any())
                    return retVal;

                foreach (string strAttachmentKey in questionWithValidValueList)
                {
                    string strFileIDKey = "fileids_" + strAttachmentKey;

                    if (!formData.ContainsKey(strFileIDKey))
                    {
                        tr.WriteTrace(LogTraceLevel.Error, $"Key for attachment '{strAttachmentKey}' found, but fileids_ not found. Question: {curQuestion}");
                        throw new Exception($"Key for attachment {strAttachmentKey} found, but fileids_ is not found. Question: {curQuestion}");
                    }

                    var files = formData[strAttachmentKey];
                    var fileIds = formData[strFileIDKey];

                    // Names and IDs are matched by index, so both lists must have the same length.
                    if (files.Count != fileIds.Count)
                        throw new Exception($"Number of filenames for attachment {strAttachmentKey} ({files.Count}) doesn't match number of fileids ({fileIds.Count}). Question: {curQuestion}");

                    for (int i = 0; i < files.Count; i++)
                    {
                        string filename = files[i];
                        string attachmentIDString = fileIds[i];

                        tr.WriteTrace(
                            LogTraceLevel.Info,
                            "Process attachment: " + filename + " with id " + attachmentIDString);

                        if (String.IsNullOrEmpty(filename))
                        {
                            tr.WriteTrace(
                                LogTraceLevel.Info,
                                "File name is empty"
                            );
                            continue;
                        }

                        if (!Guid.TryParse(attachmentIDString, out Guid o))
                            throw new Exception($"Unable to pasr value '{attachmentIDString}' for fileids {strFileIDKey}. Question: {curQuestion}");

                        // Dictionary.Add throws if the same GUID appears twice across all
                        // attachment keys.
                        retVal.Add(new Guid(attachmentIDString), filename);
                    }

                }
                return retVal;
            }
        }
    }
}
