namespace BelveTia.ViewModels
{
    /// <summary>The progress text that GeneratingFilesView shows while the files are generated.</summary>
    public class GeneratingFilesViewModel : ViewModelBase
    {
        private string _progressText = "Preparing...";

        public string ProgressText { get => _progressText; private set => SetField(ref _progressText, value); }

        public void UpdateProgressText(string text) => ProgressText = text;
    }

    /// <summary>What GenerationCompleteView shows once the estimate is ready.</summary>
    public class GenerationCompleteViewModel : ViewModelBase
    {
        public string Message { get; } = "Your estimate is ready. Click View Estimate to save it.";
    }
}
