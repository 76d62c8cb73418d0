/*
 * Groups service offering models under one display name and a nullable ordinal. The offerings list
 * is fixed at construction, and Collapsed stays false unless it is set later.
 */
using System.Collections.Generic;

namespace obsaLin.ITSMPortal.Areas.EndUser.Models
{
    public class ServiceOfferingCategory
    {
        public string DisplayName { get; set; }
        public double? Ordinal { get; set; }
        public bool Collapsed { get; set; }
        public List<ServiceOfferingModel> Offerings { get; }

        public ServiceOfferingCategory(string displayName, double? ordinal, List<ServiceOfferingModel> offerings)
        {
            DisplayName = displayName;
            Ordinal = ordinal;
            Offerings = offerings;
        }
    }
}
