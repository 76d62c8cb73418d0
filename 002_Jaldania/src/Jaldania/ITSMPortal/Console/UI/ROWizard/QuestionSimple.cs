using Microsoft.EnterpriseManagement.ServiceManager.Applications.ServiceCatalog.Tasks.RequestOffering;

namespace Jaldania.ITSMPortal.Console.UI.ROWizard
{
    /// <summary>
    /// What a question was when the offering was loaded: its control type and, for an instance picker, its
    /// query configuration. Verify compares the questions against these to tell whether user templates must be
    /// reset.
    /// </summary>
    internal class QuestionSimple
    {
        public PortalControlsEnum ControlType { get; private set; }

        public QueryConfiguration QueryConfig { get; private set; }

        public QuestionSimple(Question question)
        {
            this.ControlType = QuestionExtension.GetPortalEnumValue(question);
            if (this.ControlType == PortalControlsEnum.InstancePicker)
            {
                this.QueryConfig = Library.FromXml(ControlObjectSerializers.QueryConfigurationSerializer, question.ControlObject.ControlConfiguration.Configuration.OuterXml) as QueryConfiguration;
            }
        }
    }
}
