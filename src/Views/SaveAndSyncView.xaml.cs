/*
 * Runs a five-step save-and-sync flow inside one ContentControl and swaps its content whenever the
 * view model's CurrentStep changes. The constructor subscribes to PropertyChanged first, so later
 * step changes redraw the content, then calls ShowStep once for the starting step.
 */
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
            var viewModel = new SaveAndSyncViewModel();
            DataContext = viewModel;
            viewModel.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(SaveAndSyncViewModel.CurrentStep)) ShowStep(viewModel); };
            ShowStep(viewModel);
        }

        // Steps 1 to 3 choose schedules, sheets and views; step 4 shows the progress, step 5 the end.
        private void ShowStep(SaveAndSyncViewModel viewModel)
        {
            // Every step up to 3 uses the same DataTemplate, bound to the whole view model.
            if (viewModel.CurrentStep <= 3)
            {
                StepContentControl.ContentTemplate = (System.Windows.DataTemplate)Resources["SelectionStep"];
                StepContentControl.Content = viewModel;
                return;
            }
            // The template is cleared so that the views set below are shown as themselves rather
            // than through the selection template.
            StepContentControl.ContentTemplate = null;
            if (viewModel.CurrentStep == 4)
            {
                // Each time step 4 is shown, a new progress view is created and bound to Progress,
                // not to the whole view model.
                StepContentControl.Content = new GeneratingFilesView { DataContext = viewModel.Progress };
                return;
            }
            // Any step above 4 shows the completion view, whose return event is wired to the view
            // model's ResetToStep1.
            var complete = new UploadCompleteView();
            complete.OnReturnToStart += viewModel.ResetToStep1;
            StepContentControl.Content = complete;
        }
    }
}
