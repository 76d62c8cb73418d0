/*
 * Maps a stored portal view settings object onto a flat model with its id, display name, JSON
 * settings, view id and default flag.
 */
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using System;

namespace obsaLin.ITSMPortal.Models.SDK
{
    public class PortalViewSettingsModel
    {
        public Guid Id { get; set; }
        public string JsonSettings { get; set; }
        public Guid ViewId { get; set; }
        public string DisplayName { get; set; }
        public bool IsDefault { get; set; }

        /// <summary>
        /// ViewId must hold a value for the Guid cast to succeed, while a missing IsDefault becomes
        /// false.
        /// </summary>
        public static PortalViewSettingsModel FromEmo(EnterpriseManagementObject emo)
        {
            return new PortalViewSettingsModel
            {
                Id = emo.Id,
                DisplayName = (string)emo[null, "DisplayName"].Value,
                JsonSettings = (string)emo[null, "JsonSettings"].Value,
                ViewId = (Guid)emo[null, "ViewId"].Value,
                IsDefault = (bool?)emo[null, "IsDefault"].Value ?? false
            };
        }
    }
}
