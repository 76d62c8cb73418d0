using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
using Jaldania.ITSMPortal.Shared.RO;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Shared.Helpers;
using ROShared = obsaLin.ITSMPortal.Shared.ServiceCatalog.RequestOfferingModel;
using EMO = Microsoft.EnterpriseManagement.Common;

public class RequestOfferingModel
{
    #region [ PRIVATE ]

    private EMO.EnterpriseManagementObject objRequestOffering;

    private ISdkService sdkService;

    private IHttpContextAccessor httpContextAccessor;

    #endregion

    #region [ CONSTRUCTORS ]

    /// <summary>
    /// Constructor (Private)
    /// </summary>
    /// <param name="sdkService"></param>
    /// <param name="httpContextAccessor"></param>
    private RequestOfferingModel(ISdkService sdkService, IHttpContextAccessor httpContextAccessor)
    {
        this.httpContextAccessor = httpContextAccessor;
        this.sdkService = sdkService;

        // Created here so that Init can add to it. The public constructor runs this before Init,
        // and Init needs the dictionary to already exist.
        RelatedKBArticles = new Dictionary<Guid, string>();
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="emoRO"></param>
    /// <param name="sdkService"></param>
    /// <param name="httpContextAccessor"></param>
    public RequestOfferingModel(EMO.EnterpriseManagementObject emoRO, ISdkService sdkService, IHttpContextAccessor httpContextAccessor) : this(sdkService, httpContextAccessor)
    {
        Id = emoRO.Id;

        // Id is assigned before Init, so it is set even if reading a property fails.
        Init(emoRO);
    }

    #endregion

    #region [ INIT ]

    private void Init(EMO.EnterpriseManagementObject emoRO)
    {
        // Assign to private field for more convenient further operations
        objRequestOffering = emoRO;

        // Fetch / convert values
        Title = (string)objRequestOffering[null, "Title"].Value;
        BriefDescription = (string)objRequestOffering[null, "BriefDescription"].Value;
        // The form instructions shown to the user come from the Overview property.
        FormInstructions = (string)objRequestOffering[null, "Overview"].Value;
        // The image is converted through the SDK service rather than cast, because the stored
        // value is a stream.
        ImageData = sdkService.ConvertStreamToString(objRequestOffering[null, "Image"].Value);
        Notes = (string)objRequestOffering[null, "Notes"].Value;
        
        // Get KB articles
        var kbArticles = sdkService.GetRelatedObjectsWrapped(objRequestOffering.Id, Constants.Rel_System_EntityLinksToKnowledgeDocument, false, false);
        foreach (var kb in kbArticles) {
            // Add throws if the same article Id is returned twice, and that aborts construction.
            RelatedKBArticles.Add(kb.GetValue<Guid>("$Id$"), kb.GetValue<string>("$DisplayName$"));
        }

        // The type pattern only matches a non-null enumeration, so a missing or non-enumeration
        // Status leaves IsPublished false.
        if (objRequestOffering[null, "Status"].Value is Microsoft.EnterpriseManagement.Configuration.ManagementPackEnumeration status && status != null)
        {
            IsPublished = status.Id == Constants.Enum_System_Offering_StatusEnum_Published;
        }
    }

    #endregion

    #region [ ALLOW ON BEHALF OF ]

    /// <summary>
    /// This performs a directory lookup for each configured group on every call, so avoid calling
    /// it repeatedly in one request.
    /// </summary>
    public bool AllowOnBehalfOf()
    {
        // With no group configured this stays empty, so the result depends only on the preset
        // answer.
        var oboGroups = new string[] { };

        if (!string.IsNullOrEmpty(sdkService.PortalSettings.EndUserPortalSettings.OnBehalfOfGroup))
        {
            // The setting is a semicolon-separated list, for example " IT Staff ; Helpdesk;" gives
            // ["IT Staff", "Helpdesk"]. Empty entries are dropped and each name is trimmed before
            // the membership check.
            oboGroups = sdkService.PortalSettings.EndUserPortalSettings.OnBehalfOfGroup.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(i => i.Trim()).ToArray();
        }

        // Either path is enough. The group check short-circuits on the first matching group, and a
        // preset On Behalf Of answer allows ordering for others even when no group is configured
        // or matched.
        return oboGroups.Any(g =>
        {
            return obsaLin.ITSMPortal.Helpers.API.ActiveDirectoryHelper.IsInGroup(g, httpContextAccessor);
        })
        || OnBehalfOfQuestion?.DefaultValue != null;
    }

    #endregion

    #region [ PROPERTIES ]

    /// <summary>
    /// ID of object instance
    /// </summary>
    public Guid Id { get; private set; }

    /// <summary>
    /// Title of object instance
    /// </summary>
    public string Title { get; private set; } = null;

    /// <summary>
    /// Brief Description RO
    /// </summary>
    public string BriefDescription { get; private set; } = null;

    /// <summary>
    /// Request offering form Instructions / Overview
    /// </summary>
    public string FormInstructions { get; private set; } = null;

    /// <summary>
    /// Notes of object instance
    /// </summary>
    public string Notes { get; private set; } = null;

    /// <summary>
    /// Image data, if existing
    /// </summary>
    public string ImageData { get; private set; } = null;

    /// <summary>
    /// Pages list
    /// </summary>
    public List<ROShared.ROPage> Pages { get; set; }

    /// <summary>
    /// Related KB Articles
    /// </summary>
    public Dictionary<Guid, string> RelatedKBArticles { get; set; }

    /// <summary>
    /// Additional question "On Behalf Of"
    /// </summary>
    public ROShared.ROQuestion OnBehalfOfQuestion { get; set; }

    /// <summary>
    /// Additional configuration
    /// </summary>
    public RequestOfferingConfiguration AdditionalConfiguration { get; set; }

    /// <summary>
    /// Related service offering (if existing)
    /// </summary>
    public ServiceOfferingModel ServiceOffering { get; set; }

    /// <summary>
    /// Is current object published
    /// </summary>
    public bool IsPublished { get; private set; } = false;

    #endregion
}

/// <summary>
/// This carries one approve or reject decision with its comment, applied to ObjectId and to the
/// listed review objects.
/// </summary>
public class ReviewDecisionModel
{
    public string CommentText { get; set; }

    public bool Decision { get; set; }

    public Guid ObjectId { get; set; }

    public Guid[] ReviewObjects { get; set; }
}
}
