/*
 * Adds an extension method that classifies a request offering question by the class of its control
 * object. The method unboxes the control's class Id to a Guid and compares it against the portal
 * control GUIDs in Constants in a fixed order. It returns the PortalControlsEnum value for the
 * first match, or UNKNOWN when none match.
 */
using System;
using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;

namespace Jaldania.ITSMPortal.Console.UI
{
  internal static  class QuestionExtension
  {
      public static PortalControlsEnum GetPortalEnumValue(this Question q)
      {
          // Each test reads ClassItem["Id"] again; if that value is null or not a Guid, the
          // unboxing cast throws instead of falling through to UNKNOWN.
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_Boolean)
              return PortalControlsEnum.Boolean;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_DateTime)
              return PortalControlsEnum.DateTime;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_Double)
              return PortalControlsEnum.Double;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_FileAttachment)
              return PortalControlsEnum.FileAttachment;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_InlineList)
              return PortalControlsEnum.InlineList;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_InstancePicker)
              return PortalControlsEnum.InstancePicker;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_Integer)
              return PortalControlsEnum.Integer;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_List)
              return PortalControlsEnum.List;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_System_SupportingItem_PortalControl_String)
              return PortalControlsEnum.String;
          if ((Guid)q.ControlObject.ClassItem["Id"] == Constants.Class_obsaLin_ITSMPortal_PortalControl_ExternalQuery)
              return PortalControlsEnum.ExternalQuery;
          // Reached for any other class, including the base PortalControl class defined in
          // Constants.
          return PortalControlsEnum.UNKNOWN;
      }
  }
}
