/*
 * A contract for the image cache, which is also manageable through ICacheManagable. It returns
 * images for management-pack elements by category as a string or a byte array.
 */
using System;
using System.Collections.Generic;
using obsaLin.ITSMPortal.Models.SDK;
using Microsoft.EnterpriseManagement.Configuration;
using obsaLin.ITSMPortal.Helpers.CacheManagement;

namespace obsaLin.ITSMPortal.Models.Navigation
{
    public interface IImageCacheStore : ICacheManagable
    {
        Dictionary<Type, bool> GetCacheState();

        /// <summary>
        /// Each lookup has two overloads. One takes an element id with the element type and an
        /// ISdkService, and the other takes the element itself.
        /// </summary>
        string GetByCategory<T>(Guid elementId, Guid categoryId, ISdkService sdkService) where T : ManagementPackElement;

        string GetByCategory(ManagementPackElement element, Guid categoryId);

        byte[] GetAsArray<T>(Guid elementId, Guid categoryId, ISdkService sdkService) where T : ManagementPackElement;

        byte[] GetAsArray(ManagementPackElement element, Guid categoryId);
    }
}
