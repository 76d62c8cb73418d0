/*
 * Serves management-pack enumerations from the shared sdkService.MG connection as JSON. Each
 * method wraps its work in a Tracer. GetEnums builds a nested node tree one level per recursive
 * call, ordered by ordinal. GetEnum returns a single enumeration's id, name and display name.
 * GetChildEnums flattens every descendant of a root into a list, optionally labelled and sorted by
 * the path that MPEnumHelpers.GetFullPath builds. GetChildEnumsBatch runs that flat lookup for
 * several roots on parallel tasks and joins the results in input order.
 */
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Helpers.SDK;
using obsaLin.ITSMPortal.Helpers.Security;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace obsaLin.ITSMPortal.Controllers.API
{
    public partial class SDKController : Controller
    {
        [HttpGet,
            ActionName("GetEnums")]
        public JArray GetEnums(Guid enumId)
        {
            using (new Tracer())
            {
                JArray resultArray = new JArray();

                // Only direct children are fetched here; deeper levels come from the recursive
                // call below, so a tree three levels deep costs one SDK query per visited node.
                IList<ManagementPackEnumeration> childEnums = sdkService.MG.EntityTypes.GetChildEnumerations(enumId, TraversalDepth.OneLevel);

                foreach (ManagementPackEnumeration curEnum in childEnums.OrderBy(e => e.Ordinal))
                {
                    dynamic enumNode = new JObject();
                    enumNode.text = curEnum.DisplayName;
                    enumNode.li_attr = new JObject();
                    // The GUID is written in "D" format (hyphenated, no braces), so every node's
                    // id has the form "enumNode_xxxxxxxx-xxxx-…".
                    enumNode.li_attr.id = "enumNode_" + curEnum.Id.ToString("D");
                    enumNode.li_attr.data_enumid = curEnum.Id;
                    enumNode.li_attr.data_enumname = curEnum.Name;
                    enumNode.li_attr.data_enumordinal = curEnum.Ordinal;
                    enumNode.li_attr.title = curEnum.Description;
                    // Recursion stops at leaves, where GetChildEnumerations yields nothing and an
                    // empty children array is returned.
                    enumNode.children = this.GetEnums(curEnum.Id);
                    resultArray.Add(enumNode);
                }

                return resultArray;
            }
        }

        [HttpGet,
            ActionName("GetEnum")]
        public EMObjectData GetEnum(Guid enumId)
        {
            using (new Tracer())
            {
                ManagementPackEnumeration enumeration = sdkService.MG.EntityTypes.GetEnumeration(enumId);

                EMObjectData resultData = new EMObjectData
                {
                    EnumId = enumeration.Id,
                    EnumName = enumeration.Name,
                    Value = enumeration.DisplayName
                };

                return resultData;
            }
        }

        [HttpGet]
        public List<EMObject> GetChildEnums([FromQuery] Guid enumId, [FromQuery] bool showFullPath, [FromQuery] bool sortByDisplayName, [FromQuery] bool showRootName = false)
        {
            using (new Tracer())
            {
                List<EMObject> resultObjects = new List<EMObject>();

                IList<ManagementPackEnumeration> childEnums = sdkService.MG.EntityTypes.GetChildEnumerations(enumId, TraversalDepth.Recursive);
                // The root is fetched separately because a recursive child query does not include
                // it, and GetFullPath needs it to build each path.
                ManagementPackEnumeration rootEnum = sdkService.MG.EntityTypes.GetEnumeration(enumId);

                IOrderedEnumerable<ManagementPackEnumeration> orderedEnums;
                // Full-path sorting happens only when both flags are set; showFullPath alone keeps
                // ordinal order while still labelling entries with their paths.
                if (sortByDisplayName && showFullPath)
                {
                    orderedEnums = childEnums.OrderBy(e => MPEnumHelpers.GetFullPath(childEnums, rootEnum, e, showRootName));
                }
                else if (sortByDisplayName)
                {
                    orderedEnums = childEnums.OrderBy(e => e.DisplayName);
                }
                else
                {
                    orderedEnums = childEnums.OrderBy(e => e.Ordinal);
                }

                foreach (ManagementPackEnumeration curEnum in orderedEnums)
                {
                    // DisplayName is the full path only when showFullPath is set, and it is
                    // computed again here rather than reused from the sort key.
                    resultObjects.Add(new EMObject
                    {
                        { "EnumId", curEnum.Id },
                        { "EnumName", curEnum.Name },
                        { "DisplayName", showFullPath ? MPEnumHelpers.GetFullPath(childEnums, rootEnum, curEnum, showRootName) : curEnum.DisplayName }
                    });
                }

                return resultObjects;
            }
        }

        /// <summary>
        /// Unlike GetChildEnums, every DisplayName here is the full path, and passing
        /// sortByDisplayName as false sorts by that path, not by ordinal.
        /// </summary>
        public List<EMObject> GetChildEnumsBatch([FromQuery] Guid[] enumIds, [FromQuery] bool sortByDisplayName, [FromQuery] bool showRootName = false)
        {
            using (Tracer trace = new Tracer())
            {
                List<Task<List<EMObject>>> taskList = new List<Task<List<EMObject>>>();

                foreach (Guid enumId in enumIds)
                {
                    // Each lambda captures its own enumId, because a foreach variable is scoped to
                    // a single iteration, so each task queries a different root.
                    Task<List<EMObject>> newTask =
                        new Task<List<EMObject>>(() =>
                        {
                            List<EMObject> resultObjects = new List<EMObject>();

                            IList<ManagementPackEnumeration> childEnums = sdkService.MG.EntityTypes.GetChildEnumerations(enumId, TraversalDepth.Recursive);
                            ManagementPackEnumeration rootEnum = sdkService.MG.EntityTypes.GetEnumeration(enumId);

                            IOrderedEnumerable<ManagementPackEnumeration> orderedEnums;
                            if (sortByDisplayName)
                            {
                                orderedEnums = childEnums.OrderBy(e => e.DisplayName);
                            }
                            else
                            {
                                orderedEnums = childEnums.OrderBy(e => MPEnumHelpers.GetFullPath(childEnums, rootEnum, e, showRootName));
                            }

                            return orderedEnums.Select((ManagementPackEnumeration curEnum) =>
                            {
                                return new EMObject
                                {
                                    { "EnumId", curEnum.Id },
                                    { "EnumName", curEnum.Name },
                                    { "DisplayName", MPEnumHelpers.GetFullPath(childEnums, rootEnum, curEnum, showRootName) }
                                };
                            }).ToList();
                        });

                    taskList.Add(newTask);
                    // Tasks start as soon as they are created, so lookups for later ids overlap
                    // with earlier ones on the thread pool.
                    newTask.Start();
                };
                try
                {
                    Task[] taskArray = taskList.ToArray();
                    // WaitAll blocks until every task has finished; an empty enumIds array returns
                    // at once and yields an empty list.
                    Task.WaitAll(taskArray);
                }
                catch (AggregateException ae)
                {
                    // Every failure is traced, but only the first inner exception is rethrown to
                    // the caller.
                    foreach (Exception e in ae.InnerExceptions)
                    {
                        trace.WriteExceptionTrace(e);
                    }
                    throw ae.InnerException;
                }

                List<EMObject> listObjects = new List<EMObject>();
                // Results are appended in enumIds order, not completion order, and Result does not
                // block because all tasks are done; a repeated id yields its children twice.
                foreach (Task<List<EMObject>> curTask in taskList)
                {
                    listObjects.AddRange(curTask.Result);
                }

                return listObjects;
            }
        }
    }
}
