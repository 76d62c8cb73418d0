/*
 * Closes a management group's connection through reflection. It reads the non-public
 * ManagementGroupInternal property, then that object's SdkDataAbstractionLayer, and invokes its
 * non-public parameterless Disconnect. A member that cannot be found raises an
 * ArgumentNullException naming it.
 */
using System;
using System.Reflection;

namespace Microsoft.EnterpriseManagement
{
	public static class EnterpriseManagementGroupDisconnect
	{
		public static void Disconnect(this EnterpriseManagementGroup mg)
		{
			var propMgInternal = typeof(EnterpriseManagementGroup).GetProperty("ManagementGroupInternal", BindingFlags.Instance | BindingFlags.NonPublic);
			if(propMgInternal == null)
			{
				throw new ArgumentNullException(nameof(propMgInternal), "Unable to find property 'ManagementGroupInternal'");
			}

			var mgInternal = propMgInternal.GetValue(mg, null);
			var propSdkLayer = mgInternal.GetType().GetProperty("SdkDataAbstractionLayer");

			if (propSdkLayer == null)
			{
				throw new ArgumentNullException(nameof(propSdkLayer), "Unable to find property 'SdkDataAbstractionLayer'");
			}
			var sdkLayer = propSdkLayer.GetValue(mgInternal, null);

			var methodDisconnect = sdkLayer.GetType().GetMethod("Disconnect", BindingFlags.Instance | BindingFlags.NonPublic);

			if (methodDisconnect == null)
			{
				throw new ArgumentNullException(nameof(methodDisconnect), "Unable to find method 'Disconnect'");
			}

			// Exceptions raised inside Disconnect arrive wrapped in a TargetInvocationException.
			methodDisconnect.Invoke(sdkLayer, null);
		}
	}
}
