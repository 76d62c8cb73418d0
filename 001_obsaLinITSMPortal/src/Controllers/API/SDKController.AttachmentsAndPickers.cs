/*
 * Serves portal endpoints that build an unsaved action log entry, list the configuration items
 * tied to a user, stream an attachment back with a MIME type and disposition, accept streamed
 * uploads, and supply data for template, management pack and class pickers. Every action reaches
 * the management group, its caches and the wrapping helpers through the shared sdkService, and all
 * but the upload run inside a Tracer block. Query criteria are assembled as strings, and caller
 * text placed inside quotes has each single quote doubled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.API;
using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Models.EMO;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using obsaLin.ITSMPortal.Shared.Helpers;

namespace obsaLin.ITSMPortal.Controllers.API
{
	public partial class SDKController : Controller
	{
		[HttpPost]
		public EMObject CreateNewActionLogItem([FromQuery]string actionLogType, [FromQuery]string actionTitle = "", [FromQuery]string actionDescription = "")
		{
			using (new Tracer())
			{
				if (string.IsNullOrEmpty(actionLogType))
				{
					throw new ArgumentException("actionLogType", "Please provide action log type");
				}

				var classActionLog = sdkService.MG.EntityTypes.GetClass(Constants.Class_System_WorkItem_TroubleTicket_ActionLog);

				CreatableEnterpriseManagementObject newActionLog = new CreatableEnterpriseManagementObject(sdkService.MG, classActionLog);

				// The type is matched by enumeration Name after doubling quotes, so "a'b" becomes
				// the literal 'a''b'; if several enumerations match, the first one returned is
				// used.
				ManagementPackEnumeration templateActionLogType = sdkService.MG.EntityTypes.GetEnumerations(new ManagementPackEnumerationCriteria("Name = '" + actionLogType.Replace("'", "''") + "'")).FirstOrDefault();

				if (templateActionLogType == null)
				{
					throw new ArgumentException("actionLogType", "Action log type with type '" + actionLogType + "' not found");
				}

				newActionLog[null, "ActionType"].Value = templateActionLogType;
				// An empty or missing title falls back to the enumeration's display name, so a log
				// always carries a title.
				newActionLog[null, "Title"].Value = (string.IsNullOrEmpty(actionTitle)) ? templateActionLogType.DisplayName : actionTitle;
				newActionLog[null, "Description"].Value = actionDescription;
				newActionLog[null, "EnteredBy"].Value = sdkService.CacheHelper.EMOCurrentUser.Object.DisplayName;
				newActionLog[null, "EnteredDate"].Value = DateTime.UtcNow;
				// The chained assignment gives Id and DisplayName the same fresh GUID string, so
				// every new entry is distinct even with identical text.
				newActionLog[null, "Id"].Value = newActionLog[null, "DisplayName"].Value = Guid.NewGuid().ToString();

				var emoActionLog = new EMOWraperPortal(sdkService, true, false);

				return emoActionLog.WrapObject(newActionLog);
			}
		}

		/// <summary>
		/// Returns the list of CIs belonging to the logged in user
		/// </summary>
		[HttpGet, ActionName("GetBelongingCIs")]
		public List<EMObject> GetBelongingCIs()
		{
			using (new Tracer())
			{
				List<EMObject> result = new List<EMObject>();

				ManagementPackTypeProjection projection = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_System_UserOwnedConfigItems_ProjectionType];

				ObjectProjectionCriteria currentUserCriteria = new ObjectProjectionCriteria(Constants.CriteriaGetCurrentUserByToken, projection, sdkService.MG);

				// The criteria's token is the connection's user, so the query runs on the signed-in user's connection.
				IObjectProjectionReader<EnterpriseManagementObject> reader = sdkService.RunImpersonated(() => sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(currentUserCriteria, ObjectQueryOptions.Default));

				// Results are built only when exactly one user matches; zero or several matches
				// give an empty list rather than an error.
				if (reader.Count == 1)
				{
					var user = reader.GetData(0);
					// Owned items and primary computers are concatenated without removing
					// duplicates, so a computer that is both appears twice.
					var ownedConfigItems = user[projection["OwnedConfigItems"].TargetEndpoint].ToList();
					ownedConfigItems.AddRange(user[projection["PrimaryComputers"].TargetEndpoint]);

					EMOWraperPortal emoWraper = new EMOWraperPortal(sdkService, true, false);
					foreach (var configItem in ownedConfigItems)
					{
						result.Add(emoWraper.WrapObject(configItem.Object));
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Returns the list of CIs belonging to a special user
		/// </summary>
		[HttpGet, ActionName("GetBelongingCIsForUser")]
		public List<EMObject> GetBelongingCIsForUser(Guid userId)
		{
			using (new Tracer())
			{
				List<EMObject> result = new List<EMObject>();

				ManagementPackTypeProjection projection = sdkService.EmgCache.MPCache.TypeProjectionCache[Constants.TP_System_UserOwnedConfigItems_ProjectionType];

				// The user is selected by the given id, filled into the criteria template, instead
				// of the connection's token.
				ObjectProjectionCriteria currentUserCriteria = new ObjectProjectionCriteria(string.Format(Constants.CriteriaGetObjectById, userId), projection, sdkService.MG);

				// Unlike GetBelongingCIs, this query does not go through RunImpersonated.
				IObjectProjectionReader<EnterpriseManagementObject> reader = sdkService.MG.EntityObjects.GetObjectProjectionReader<EnterpriseManagementObject>(currentUserCriteria, ObjectQueryOptions.Default);

				if (reader.Count == 1)
				{
					var user = reader.GetData(0);
					var ownedConfigItems = user[projection["OwnedConfigItems"].TargetEndpoint].ToList();
					ownedConfigItems.AddRange(user[projection["PrimaryComputers"].TargetEndpoint]);

					EMOWraperPortal emoWraper = new EMOWraperPortal(sdkService, true, false);
					foreach (var configItem in ownedConfigItems)
					{
						result.Add(emoWraper.WrapObject(configItem.Object));
					}
				}

				return result;
			}
		}

		/// <summary>
		/// Loads the attachment by id, copies its Content into memory and returns it as a file
		/// whose disposition depends on the MIME type.
		/// </summary>
		public ActionResult DownloadAttachment(Guid param)
		{
			using (var trace = new Tracer())
			{
				trace.WriteTrace(LogTraceLevel.Debug, "Download file {0}", param);

				//Get file attachment
				var attachmentObject = sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(param, ObjectQueryOptions.Default);

				// A missing object ends the request with an exception instead of an empty
				// response.
				if (attachmentObject == null)
				{
					trace.WriteTrace(LogTraceLevel.Error, "File with id {0} not found", param);
					throw new ObjectNotFoundException(typeof(EnterpriseManagementObject), "attachmentObject");
				}

				//Get file contnent
				string fileName = attachmentObject.DisplayName as string;
				trace.WriteTrace(LogTraceLevel.Debug, "FileName: {0}", fileName);
				var stream = attachmentObject[null, "Content"].Value as Stream;

				if (stream == null)
				{
					throw new ArgumentNullException("stream", "Attachment had empty content");
				}

				// Copying into a MemoryStream lets the source stream be closed here while the
				// response still has content to send.
				MemoryStream fileStream = new MemoryStream();
				stream.CopyTo(fileStream);
				stream.Close();
				stream.Dispose();

				// The copy leaves the position at the end; without this reset the response body
				// would be empty.
				fileStream.Position = 0;
				trace.WriteTrace(LogTraceLevel.Debug, "Stream info: Length: {0}", fileStream.Length);
				trace.WriteTrace(LogTraceLevel.Debug, "Stream info: Capacity: {0}", fileStream.Capacity);

				//Get file mime type
				string mimeType = "application/octet-stream";
				// The stored Extension property wins; only when it is empty is the extension taken
				// from the display name, e.g. "report.pdf" gives ".pdf".
				if (!string.IsNullOrEmpty(attachmentObject[null, "Extension"].Value as string))
				{
					mimeType = MimeTypeMap.GetMimeType(attachmentObject[null, "Extension"].Value as string);
				}
				else
				{
					mimeType = MimeTypeMap.GetMimeType(Path.GetExtension(fileName));
				}

				// The name is URL-encoded for the header, and Inline is set only for MIME types
				// the map treats as viewable in the browser.
				ContentDisposition cd = new ContentDisposition() { FileName = HttpUtility.UrlEncode(fileName), Inline = MimeTypeMap.IsInlineMimeType(mimeType) };
				this.Response.Headers.Add("Content-Disposition", cd.ToString());

				// Passing null as the download name when inline keeps File from marking the
				// response as a download; otherwise the raw file name is passed.
				return this.File(fileStream, mimeType, cd.Inline ? null : fileName);
			}
		}

		/// <summary>
		/// Generic method which can be called to upload a file using streaming.
		/// It uses the FileHelper.SaveFiles method which analyses the request and saves all files
		/// </summary>
		[HttpPost]
		public ActionResult UploadStream()
		{
			// The whole form goes to FileHelper, which finds and saves the files; the action
			// itself inspects nothing.
			sdkService.FileHelper.SaveFiles(this.Request.Form);

			// don't process file or any data. It can be called for individual file or a single request with all files
			// this needs to be sent as the response to the request
			return new StatusCodeResult(200);
		}

		/// <summary>
		/// Returns the list of object templates for a class. Can be used in combination with the TemplatePicker
		/// </summary>
		[HttpGet]
		[ResponseCache(NoStore = true)]
		public List<EMObject> TemplatePickerData(Guid[] classId, bool showChild = false)
		{
			using (new Tracer())
			{
				List<ManagementPackObjectTemplate> templateList = new List<ManagementPackObjectTemplate>();

				// All lookups, including the per-class projection and template queries, run on the
				// impersonated connection.
				sdkService.RunImpersonated(() =>
				{
					// Get all projections for an class including all child classes
					List<string> tpTypeIds = null;

					// Each class id is handled separately and its templates appended, so
					// overlapping classes can yield the same template more than once.
					foreach (var type in classId)
					{
						ManagementPackTypeProjectionCriteria tpCriteria = null;

						if (showChild)
						{
							// With showChild, the class and its direct subclasses only (OneLevel),
							// not deeper descendants, form the set; e.g. A with children B and C
							// gives "Type = 'B' OR Type = 'C' OR Type = 'A'".
							var managementPackClass = sdkService.EmgCache.MPCache.ClassCache[type];
							var classes = managementPackClass.GetDerivedTypes(TraversalDepth.OneLevel);
							classes.Add(managementPackClass);

							tpCriteria = new ManagementPackTypeProjectionCriteria(string.Join(" OR ", classes.Select((cl) => string.Format("Type = '{0}'", cl.Id)).ToArray()));

							var projections = sdkService.MG.EntityTypes.GetTypeProjections(tpCriteria);

							tpTypeIds = projections.Select((tp) => string.Format("TypeID = '{0}'", tp.Id)).ToList();
							// The final entry ORs the class ids themselves, so templates targeting
							// the bare classes match alongside those targeting their projections.
							tpTypeIds.Add(string.Join(" OR ", classes.Select((cl) => string.Format("TypeID = '{0}'", cl.Id)).ToArray()));
						}
						else
						{
							tpCriteria = new ManagementPackTypeProjectionCriteria(string.Format("Type = '{0}'", type));
							var projections = sdkService.MG.EntityTypes.GetTypeProjections(tpCriteria);

							tpTypeIds = projections.Select((tp) => string.Format("TypeID = '{0}'", tp.Id)).ToList();
							// Without showChild, the match list is each projection of the class
							// plus the class id itself.
							tpTypeIds.Add(string.Format("TypeID = '{0}'", type));
						}

						// A template is kept when its TypeID equals any listed projection or class
						// id.
						templateList.AddRange(sdkService.MG.Templates.GetObjectTemplates(new ManagementPackObjectTemplateCriteria(string.Join(" OR ", tpTypeIds.ToArray()))));
					}
				});

				// Templates are sorted by display name and flattened, adding the owning management
				// pack's name and display name for the picker.
				return templateList.OrderBy(tmp => tmp.DisplayName).Select((tmp) =>
				{
					EMObject retVal = new EMObject();
					retVal.Add("Name", tmp.Name);
					retVal.Add("DisplayName", tmp.DisplayName);
					retVal.Add("Description", tmp.Description);
					retVal.Add("Id", tmp.Id);
					retVal.Add("TypeID", tmp.TypeID);

					ManagementPack parent = tmp.GetManagementPack();
					retVal.Add("ManagementPackName", parent.Name);
					retVal.Add("ManagementPackDisplayName", parent.DisplayName);

					return retVal;
				}).ToList();
			}
		}

		/// <summary>
		/// Returns the list of management packs. Can be used with the ManagementPackPicker
		/// </summary>
		[HttpGet]
		[ResponseCache(NoStore = true)]
		public List<EMObject> ManagementPackPickerData(bool? isSealed = null, string id = null)
		{
			using (new Tracer())
			{
				List<string> filterList = new List<string>();

				if (isSealed.HasValue)
				{
					// The filter is added only when a value is given; true becomes "Sealed =
					// 'True'".
					filterList.Add(string.Format("Sealed = '{0}'", isSealed.Value));
				}

				if (!string.IsNullOrEmpty(id))
				{
					filterList.Add("Id = '" + id.Replace("'", "''") + "'");
				}

				// Filters are joined with "and", e.g. isSealed true plus an id gives "Sealed =
				// 'True' and Id = '...'"; with no filter all management packs are fetched.
				var mps = (filterList.Count > 0) ? sdkService.MG.ManagementPacks.GetManagementPacks(new ManagementPackCriteria(string.Join(" and ", filterList))) : sdkService.MG.ManagementPacks.GetManagementPacks();

				return mps.OrderBy(tmp => tmp.DisplayName).Select((mp) => { return mp.ToEMObject(); }).ToList();
			}
		}

		/// <summary>
		/// Returns the instance of a management pack. Can be used with the ManagementPackPicker
		/// </summary>
		[HttpGet]
		[ResponseCache(NoStore = true)]
		public EMObject ManagementPackPickerInstance(Guid id)
		{
			using (new Tracer())
			{
				// An empty id is rejected before any lookup is made.
				if (id == Guid.Empty)
				{
					throw new ArgumentException("id");
				}

				return sdkService.MG.ManagementPacks.GetManagementPack(id).ToEMObject();
			}
		}

		/// <summary>
		/// Returns the list of non-singleton classes. Can be used with the ClassPicker
		/// </summary>
		[HttpGet]
		[ResponseCache(NoStore = true)]
		public List<EMObject> ClassPickerData(bool? isAbstract = null, bool? isExtension = null, string id = null)
		{
			using (new Tracer())
			{
				// A null isAbstract or isExtension becomes False, so null means non-abstract or
				// non-extension, not "any"; singleton classes are always excluded.
				List<string> filterList = new List<string>() { string.Format("Abstract = '{0}'", isAbstract.GetValueOrDefault()), string.Format("Extension = '{0}'", isExtension.GetValueOrDefault()), "Singleton = 'False'" };

				if (!string.IsNullOrEmpty(id))
				{
					filterList.Add("Id = '" + id.Replace("'", "''") + "'");
				}

				var classes = (filterList.Count > 0) ? sdkService.MG.EntityTypes.GetClasses(new ManagementPackClassCriteria(string.Join(" and ", filterList))) : sdkService.MG.EntityTypes.GetClasses();

				// Matching classes are sorted by display name before conversion, giving the picker
				// a stable order.
				return classes.OrderBy(tmp => tmp.DisplayName).Select((cl) => { return cl.ToEMObject(); }).ToList();
			}
		}
	}
}
