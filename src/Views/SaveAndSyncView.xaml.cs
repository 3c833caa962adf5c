using System.Windows.Controls;
using System.CodeDom.Compiler;
using BelveTia.ViewModels;

namespace BelveTia.Views
{
    public partial class SaveAndSyncView : UserControl
    {
        public SaveAndSyncView()
        {
            InitializeComponent();
            // Creates its own view model, replacing any DataContext a parent passes in.
            DataContext = new SaveAndSyncViewModel();
        }
    }
}
