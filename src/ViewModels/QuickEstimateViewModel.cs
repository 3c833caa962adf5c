using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia.Utilities;
using BelveTia.Views;

namespace BelveTia.ViewModels
{
    /// <summary>
    /// Quick Estimate tab: generates the model's files (as Modeling does, without PDFs), sends the
    /// merged model to the service's estimate route and keeps the returned file for the View
    /// Estimate button. The external event is created here, while the window is built inside
    /// Revit's API context.
    /// </summary>
    public class QuickEstimateViewModel : ViewModelBase
    {
        private readonly ModelFileGenerator _generator = new ModelFileGenerator();
        private readonly ExternalEvent _event;

        public QuickEstimateViewModel()
        {
            _event = ExternalEvent.Create(_generator);
        }

        public GeneratingFilesViewModel Progress { get; } = new GeneratingFilesViewModel();
        public byte[] EstimateContent { get; private set; }
        public string EstimateContentType { get; private set; }

        /// <summary>Shows the progress, runs the estimate, then the completed view; unlocks the window when it ends, also on failure.</summary>
        public async void InitializeAndStart(QuickEstimateView view)
        {
            view.ViewEstimateButton.IsEnabled = false;
            view.StepContent.Content = new GeneratingFilesView { DataContext = Progress };
            try
            {
                await RunAsync();
                view.StepContent.Content = new GenerationCompleteView();
                view.ViewEstimateButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                view.StepContent.Content = null;
                MessageBox.Show("The estimate could not be generated: " + ex.Message, "Quick Estimate", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                view.Unlock();
            }
        }

        /// <summary>Generates the files of every category that has elements and fetches the estimate of the merged model.</summary>
        public async Task RunAsync()
        {
            Document doc = UserData.Current_doc;
            EstimateContent = null;
            _generator.Categories = UserData.Categories.Where(c => SharedParam.DoesParameterExist(doc, c, "LineItem") != 2).ToList();
            _generator.Views = null;
            _generator.Progress = Progress.UpdateProgressText;
            _generator.CompletionSource = new TaskCompletionSource<string>();
            _event.Raise();
            string output = await _generator.CompletionSource.Task;

            Progress.UpdateProgressText("Fetching the estimate...");
            (EstimateContent, EstimateContentType) = await RequestHandler.GetEstimate(output);
        }

        /// <summary>Asks where to save the estimate, with the extension and filter its content type gives.</summary>
        public void SaveEstimate()
        {
            if (EstimateContent == null) return;
            string extension = QuickEstimateView.GuessExtension(EstimateContentType);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = (UserData.Current_project_name ?? "Project") + " Estimate" + extension,
                DefaultExt = extension,
                Filter = QuickEstimateView.BuildFilter(EstimateContentType, extension),
            };
            if (dialog.ShowDialog() == true) File.WriteAllBytes(dialog.FileName, EstimateContent);
        }
    }
}
