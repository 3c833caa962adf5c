/*
 * Keeps the GeneratingFilesViewModel once it arrives as the DataContext and forwards progress text
 * to it. Until then, UpdateProgressText does nothing.
 */
using System.Windows.Controls;
using System.CodeDom.Compiler;
using System.Diagnostics;
using BelveTia.ViewModels;

namespace BelveTia.Views
{
	public partial class GeneratingFilesView : UserControl
	{
		private GeneratingFilesViewModel _viewModel;

		public GeneratingFilesView()
		{
			InitializeComponent();
			
			// Subscribe to DataContext changes
			this.DataContextChanged += GeneratingFilesView_DataContextChanged;
		}

		private void GeneratingFilesView_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			try
			{
				// A context of any other type leaves the earlier view model in place rather than
				// clearing it.
				if (e.NewValue is GeneratingFilesViewModel viewModel)
				{
					_viewModel = viewModel;
				}
			}
			catch (System.Exception ex)
			{
				System.Diagnostics.Debug.WriteLine($"Error in DataContextChanged: {ex.Message}");
			}
		}

		public void UpdateProgressText(string text)
		{
			_viewModel?.UpdateProgressText(text);
		}
	}
}
