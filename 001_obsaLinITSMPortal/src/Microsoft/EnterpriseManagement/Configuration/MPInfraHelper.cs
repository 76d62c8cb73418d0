/*
 * Wraps ManagementPack.AcceptChanges with one recovery path. When the save fails with an inner
 * ManagementPackException coded ManagementPackObjectAlreadyDeleted, it reconnects the management
 * group if needed, runs the forced extension registration, commits an extension changelist and
 * then calls AcceptChanges once more. Every other failure is rethrown.
 */
using Microsoft.EnterpriseManagement.Common;
using System;
using System.Linq;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public static class MPInfraHelper
    {
		public static void AcceptChangesSafe(this Configuration.ManagementPack mp, EnterpriseManagementGroup mg)
		{
			try
			{
				mp.AcceptChanges();
			}
			catch (System.Exception fex)
			{
				// Only an inner ManagementPackException is examined here; an exception without one
				// goes straight to the bare rethrow at the end.
				if (fex.InnerException != null && fex.InnerException is ManagementPackException)
				{
					int attempt = 0;
					var mpException = fex.InnerException as ManagementPackException;
					if (mpException.ExceptionCode == ManagementPackExceptionCodes.ManagementPackObjectAlreadyDeleted
															&& attempt == 0)
					{
						// If any step of the workaround throws, control falls through and the
						// inner ManagementPackException is thrown instead of the workaround's
						// error.
						try
						{
							attempt++;
							ReSaveExtensionUsingSDK(mp, mg);
							mp.AcceptChanges();
							return;
						}
						catch (Exception ex)
						{
							var exFinal = new Exception("Unable to implement MPInfra workaround. Please check exception details below for details.", ex);
						}
					}

					throw mpException;
				}
				throw;
			}
		}

		private static void ReSaveExtensionUsingSDK(Configuration.ManagementPack mp, EnterpriseManagementGroup mg)
		{
			if (!mg.IsConnected)
			{
				mg.Reconnect();
			}
			ExtensionIdentifier extensionIdentifier = null;

			//NOTE: This resaves the Extension using the SDK on the backtail
			Jaldania.ITSMPortal.Shared.RO.ExtensionRegistrator.GetExtensionsForced(mg); 
			Jaldania.ITSMPortal.Shared.RO.ManagementPackPortalElement mpPortal = mp.Extensions.Retrieve<Jaldania.ITSMPortal.Shared.RO.ManagementPackPortalElement>().FirstOrDefault();
			var cList = new ExtensionChangelist<Jaldania.ITSMPortal.Shared.RO.ManagementPackPortalElement>();
			mg.Extensions.Commit(cList);
		}
	}
}
