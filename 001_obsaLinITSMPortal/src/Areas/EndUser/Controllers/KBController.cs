/*
 * Backs the EndUser knowledge base pages. Two actions return the home and article views, and the
 * rest are JSON endpoints. Each endpoint wraps its work in a Tracer and hands the call straight to
 * a KBDataModel, which does all of the querying, rating, searching and view counting. The
 * controller adds no logic of its own beyond returning a plain 200 after writes. Most read
 * endpoints disable response caching, so clients always get fresh data.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using obsaLin.ITSMPortal.Models.SDK;
using obsaLin.ITSMPortal.Helpers;
using obsaLin.ITSMPortal.Areas.EndUser.Models;
using Microsoft.AspNetCore.Http;
using obsaLin.ITSMPortal.Shared.EMO;

namespace obsaLin.ITSMPortal.Areas.EndUser.Controllers;

[Area("EndUser")]
public class KBController : Controller
{
    private ISdkService sdkService;
    private IHttpContextAccessor httpContextAccessor;
    private KBDataModel kbModel;

    /// <summary>
    /// Gets the SDK service from the HTTP context accessor instead of taking it as a constructor
    /// parameter.
    /// </summary>
    public KBController(IHttpContextAccessor httpContextAccessor)
    {
        this.httpContextAccessor = httpContextAccessor;
        this.sdkService = this.httpContextAccessor.GetService<ISdkService>();
        // Creates a new KBDataModel for each controller instance, built from the same accessor.
        this.kbModel = new KBDataModel(this.httpContextAccessor);
    }
    public IActionResult Index()
    {
        return View("KBHome");
    }

    /// <summary>
    /// Renders the article details page; the view loads the article's data through the endpoints
    /// below.
    /// </summary>
    public IActionResult Article(Guid id)
    {
        return View("KBDetails");
    }

    // #########################################################################
    #region KBDetails

    // GET: GetKBTree
    [HttpGet, ResponseCache(NoStore = true)]
    public List<EMObject> GetKBTree()
    {
        using (new Tracer())
        {
            return this.kbModel.GetKBTree();
        }
    }

    // GET: GetKBDetails?id={id}
    [HttpGet, ResponseCache(NoStore = true)]
    public EMObject GetKBDetails([FromQuery] Guid id)
    {
        using (new Tracer())
        {
            return this.kbModel.GetKBDetails(id);
        }
    }

    [HttpGet, ResponseCache(NoStore = true)]
    public List<EMObject> GetKBFeatured()
    {
        using (new Tracer())
        {
            return this.kbModel.GetFeaturedKB();
        }
    }

    [HttpGet, ResponseCache(NoStore = true)]
    public List<EMObject> GetKBRecent()
    {
        using (new Tracer())
        {
            return this.kbModel.GetRecentlyPublishedKB();
        }
    }

    [HttpGet]
    public List<EMObject> GetKBArticles(Guid articleId)
    {
        using (new Tracer())
        {
            return this.kbModel.GetKBArticles(articleId);
        }
    }

    // POST: SetKBRating
    [HttpPost]
    public IActionResult SetKBRating([FromBody] KBRatingDataModel model)
    {
        using (new Tracer())
        {
            // The 200 result is returned only after SaveKBRating finishes. If that call throws, no
            // 200 is sent.
            this.kbModel.SaveKBRating(model.KbId, model.Rating,model.CommentText);
            return new StatusCodeResult(200);
        }
    }

    #endregion

    // #########################################################################
    #region Search

    [HttpGet, ResponseCache(NoStore = true)]
    public List<EMObject> SearchKb([FromQuery] string searchString, [FromQuery] bool disableFullSearch)
    {
        using (new Tracer())
        {
            return this.kbModel.SearchKb(searchString, disableFullSearch);

        }
    }

    #endregion

    // #########################################################################
    #region Statistic

    [HttpPost]
    public IActionResult IncreaseViewsCounter(Guid kbId)
    {
        using (new Tracer())
        {
            this.kbModel.IncreaseViewsCounter(kbId);
            return new StatusCodeResult(200);
        }
    }

    #endregion
}
