/*
 * Wizard page that binds to the wizard data and, after the user picks a PNG file, passes its path
 * to the task data.
 */
using Microsoft.EnterpriseManagement.UI.WpfWizardFramework;
using System.Windows;
using System.Windows.Controls;
namespace Jaldania.ITSMPortal.Console.UI.Controls
{
public partial class AssignIconControl : WizardRegularPageBase
{
	public AssignIconControl ( WizardData data )
	{
			InitializeComponent ( ) ;
			DataContext = data ;
	}

	private void butBrowseImage_Click ( object sender , RoutedEventArgs e )
	{
			var _ofd = new Microsoft.Win32.OpenFileDialog ( ) ;
			_ofd . Filter = $"{Constants.LocalizationStrings["Images"]} (PNG)|*.png" ;
			var _ofdRes = _ofd . ShowDialog ( ) ;

			// ShowDialog returns a nullable bool, and only an explicit true assigns the image. The
			// cast requires DataContext to be AssignIconTaskData.
			if ( _ofdRes . HasValue && _ofdRes . Value )
					( ( Tasks.AssignIconTaskData ) DataContext ) . AssignImage ( _ofd . FileName ) ;
	}
}
}
