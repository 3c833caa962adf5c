/*
 * Shows the generation-complete screen, bound to a GenerationCompleteViewModel that the view
 * creates for itself.
 */
using System.Windows.Controls;
using System.CodeDom.Compiler;
using BelveTia.ViewModels;

namespace BelveTia.Views
{
	public partial class GenerationCompleteView : UserControl
	{
		public GenerationCompleteView()
		{
			InitializeComponent();
			DataContext = new GenerationCompleteViewModel();
		}
	}
}
