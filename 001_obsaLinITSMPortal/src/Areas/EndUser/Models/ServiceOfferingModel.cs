/*
 * Copies a service offering object's properties into plain fields for the end-user portal and, on
 * request, gathers its related services and knowledge articles. Both public constructors chain to
 * the private one, which stores the service and creates the two dictionaries, and then run Init on
 * the object. The id constructor first loads the object inside RunImpersonated, while the other
 * uses an object the caller already holds. Neither constructor calls LoadRelated, so the
 * dictionaries are filled in a later, separate step.
 */
using System;
using System.Collections.Generic;
using obsaLin.ITSMPortal.Shared.EMO;
using Microsoft.EnterpriseManagement.Common;
using obsaLin.ITSMPortal.Helpers;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Shared.Helpers;
using obsaLin.ITSMPortal.Models.SDK;
using System.Data.Common;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class ServiceOfferingModel
    {
        public Guid Id { get; set; }
        public string SLAInformation { get; set; }
        public string SLAInformationLink { get; set; }
        public string CostInformation { get; set; }
        public string CostInformationLink { get; set; }
        public string Title { get; set; }
        public string BriefDescription { get; set; }
        public string Overview { get; set; }
        public string Notes { get; set; }
        public string Category { get; set; }
        public double? CategoryOrdinal { get; set; }
        public string Image { get; set; }
        public bool Collapsed { get; set; }
        public Dictionary<Guid, string> RelatedServices { get; set; }
        public Dictionary<Guid, string> RelatedKBs { get; set; }
        ISdkService sdkService;
        private ServiceOfferingModel(ISdkService sdkService)
        {
            this.sdkService = sdkService;
            RelatedServices = new Dictionary<Guid, string>();
            RelatedKBs = new Dictionary<Guid, string>();
        }
        public ServiceOfferingModel(ISdkService sdkService, Guid id) : this(sdkService)
        {
            this.Id = id;
            this.sdkService.RunImpersonated(() =>
            {
                var emoSO = this.sdkService.MG.EntityObjects.GetObject<EnterpriseManagementObject>(id, ObjectQueryOptions.Default);
                Init(emoSO);
            });
        }

        /// <summary>
        /// This constructor does no impersonation, so Init runs in whatever context the caller is
        /// in.
        /// </summary>
        public ServiceOfferingModel(ISdkService sdkService, EnterpriseManagementObject emoSO) : this(sdkService)
        {
            this.Id = emoSO.Id;
            Init(emoSO);
        }

        /// <summary>
        /// Both loops key the dictionaries by the related object's id, with its display name as the
        /// value. Dictionary.Add throws on a repeated key, so a second call on the same instance
        /// fails once any related object comes back again.
        /// </summary>
        public void LoadRelated()
        {
            this.sdkService.RunImpersonated(() =>
            {
                var emoRelatedServices = this.sdkService.GetRelatedObjectsWrapped(this.Id, Constants.Rel_System_ServiceRelatesToServiceOffering, false, true);
                foreach (var relatedService in emoRelatedServices)
                {
                    RelatedServices.Add(relatedService.GetValue<Guid>("$Id$"), relatedService.GetValue<string>("$DisplayName$"));
                }
                var emoRelatedKBs = this.sdkService.GetRelatedObjectsWrapped(this.Id, Constants.Rel_System_EntityLinksToKnowledgeDocument, false, false);
                foreach (var relatedKB in emoRelatedKBs)
                {
                    RelatedKBs.Add(relatedKB.GetValue<Guid>("$Id$"), relatedKB.GetValue<string>("$DisplayName$"));
                }
            });
        }

        private void Init(EnterpriseManagementObject emoSO)
        {
            this.SLAInformation = (string)emoSO[(ManagementPackType)null, "SLAInformation"].Value;
            this.SLAInformationLink = (string)emoSO[(ManagementPackType)null, "SLAInformationLink"].Value;
            this.CostInformation = (string)emoSO[(ManagementPackType)null, "CostInformation"].Value;
            this.CostInformationLink = (string)emoSO[(ManagementPackType)null, "CostInformationLink"].Value;
            this.Title = (string)emoSO[(ManagementPackType)null, "Title"].Value;
            this.BriefDescription = (string)emoSO[(ManagementPackType)null, "BriefDescription"].Value;
            this.Overview = (string)emoSO[(ManagementPackType)null, "Overview"].Value;
            this.Notes = (string)emoSO[(ManagementPackType)null, "Notes"].Value;
            // The image property is converted to a string by the service instead of being cast
            // like the text properties above.
            this.Image = sdkService.ConvertStreamToString(emoSO[(ManagementPackType)null, "Image"].Value);
            // The as cast leaves Category and CategoryOrdinal null when the property is empty or
            // is not an enumeration. For a category enumeration with ordinal 2, CategoryOrdinal
            // becomes 2.
            var category = emoSO[(ManagementPackType)null, "Category"].Value as ManagementPackEnumeration;
            if (category != null)
            {
                this.Category = category.DisplayName;
                this.CategoryOrdinal = category.Ordinal;
            }
            // Collapsed comes from the portal-wide end-user setting, not from the offering object,
            // so every instance reads the same setting.
            this.Collapsed = sdkService.PortalSettings.EndUserPortalSettings.CollapseServiceOfferings;
        }
    }
}
