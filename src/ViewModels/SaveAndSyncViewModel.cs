/*
 * Runs a five-step wizard: steps 1 to 3 show schedule categories, sheets and views as check boxes
 * in StepItems, and steps 4 and 5 show the run and its result. Each move forward or back first
 * copies the check boxes into UserData's shared collections, because the CurrentStep setter
 * rebuilds StepItems from them. At step 4 the chosen categories and views go to a
 * ModelFileGenerator, a Revit external event runs it, and this class awaits the generator's
 * TaskCompletionSource before uploading the output through RequestHandler. Any failure during that
 * run puts the message in ErrorMessage and returns to step 3.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelveTia.Utilities;

namespace BelveTia.ViewModels
{
    /// <summary>A name with a check box, for the selection steps.</summary>
    public class SelectableItem : ViewModelBase
    {
        private bool _isSelected;
        public string Name { get; set; }
        public bool IsSelected { get => _isSelected; set => SetField(ref _isSelected, value); }
    }

    /// <summary>
    /// Modeling tab: step 1 schedules, 2 sheets, 3 views, 4 generating and uploading the files,
    /// 5 upload complete. The files are generated through an external event created here, while
    /// the window is built inside Revit's API context.
    /// </summary>
    public class SaveAndSyncViewModel : ViewModelBase
    {
        /// <summary>
        /// Indexed by CurrentStep minus one, so the order has to follow the step numbers 1 to 5.
        /// </summary>
        private static readonly string[] Titles = { "Choose schedules", "Choose sheets", "Choose views", "Generating files", "Upload complete" };
        /// <summary>
        /// One generator is reused for every run: it is the external event's handler and also
        /// carries the inputs and the result, so each run overwrites its fields.
        /// </summary>
        private readonly ModelFileGenerator _generator = new ModelFileGenerator();
        private readonly ExternalEvent _event;
        private int _currentStep;
        private string _errorMessage = string.Empty;

        public SaveAndSyncViewModel()
        {
            // Raising this event queues the generator for Revit to run later in its API context,
            // not inside the awaiting code here.
            _event = ExternalEvent.Create(_generator);
            // NextAsync binds to the Func<Task> constructor and Back to the Action one.
            NextCommand = new RelayCommand(NextAsync);
            BackCommand = new RelayCommand(Back);
            ResetToStep1();
        }

        public ICommand NextCommand { get; }
        public ICommand BackCommand { get; }
        public GeneratingFilesViewModel Progress { get; } = new GeneratingFilesViewModel();
        public ObservableCollection<SelectableItem> StepItems { get; } = new ObservableCollection<SelectableItem>();
        public string StepTitle => Titles[CurrentStep - 1];
        public string ErrorMessage { get => _errorMessage; set => SetField(ref _errorMessage, value); }

        public int CurrentStep
        {
            get => _currentStep;
            private set
            {
                // SetField returns false for an unchanged step, so nothing is rebuilt. This is why
                // ResetToStep1 zeroes the field first.
                if (!SetField(ref _currentStep, value)) return;
                OnPropertyChanged(nameof(StepTitle));
                StepItems.Clear();
                // Each source becomes (name, selected) pairs: schedules from their option objects,
                // sheets and views from name-keyed dictionaries. Steps 4 and 5 give null, which
                // leaves StepItems empty.
                var names = value == 1 ? UserData.ViewSchedules?.Select(s => (s.ViewSchedule, s.IsSelected))
                    : value == 2 ? UserData.ViewSheets?.Select(s => (s.Key, s.Value))
                    : value == 3 ? UserData.Views?.Select(s => (s.Key, s.Value)) : null;
                // A null source, as before any document was read, yields an empty list rather than
                // an exception.
                foreach (var (name, selected) in names ?? Enumerable.Empty<(string, bool)>())
                    StepItems.Add(new SelectableItem { Name = name, IsSelected = selected });
            }
        }

        /// <summary>True only while step 4 generates and uploads the files.</summary>
        public bool IsUploadInProgress() => CurrentStep == 4;

        /// <summary>Lists the categories that have elements, and the document's sheets and views, then shows step 1.</summary>
        public void ResetToStep1()
        {
            Document doc = UserData.Current_doc;
            if (doc != null)
            {
                // Categories for which DoesParameterExist returns 2 are left out. The rest are
                // named without the OST_ prefix and start checked, so OST_Walls becomes "Walls".
                UserData.ViewSchedules = UserData.Categories
                    .Where(c => SharedParam.DoesParameterExist(doc, c, "LineItem") != 2)
                    .Select(c => new EasyScheduleOptions { ViewSchedule = c.ToString().Replace("OST_", ""), IsSelected = true, IsInitialized = true })
                    .ToList();
                // Sheets are keyed by Name and start checked, while views are keyed by Title and
                // start unchecked. Two sheets or views with the same name end up as one entry,
                // because the indexer overwrites.
                UserData.ViewSheets = new Dictionary<string, bool>();
                foreach (ViewSheet sheet in ViewCollector.ExtractAllSheets(doc)) UserData.ViewSheets[sheet.Name] = true;
                UserData.Views = new Dictionary<string, bool>();
                foreach (View view in ViewCollector.ExtractAllViews(doc)) UserData.Views[view.Title] = false;
            }
            ErrorMessage = string.Empty;
            // Zeroing the backing field makes the assignment below a real change, so StepItems is
            // rebuilt even when the wizard is already on step 1.
            _currentStep = 0;
            CurrentStep = 1;
        }

        private void StoreSelection()
        {
            // This must run before CurrentStep changes, since the setter clears StepItems. On step
            // 1, a schedule missing from the list becomes unchecked through GetValueOrDefault. On
            // steps 2 and 3, the new dictionary replaces UserData's whole dictionary.
            var selected = StepItems.ToDictionary(i => i.Name, i => i.IsSelected);
            if (CurrentStep == 1) UserData.ViewSchedules?.ForEach(s => s.IsSelected = selected.GetValueOrDefault(s.ViewSchedule));
            else if (CurrentStep == 2) UserData.ViewSheets = selected;
            else if (CurrentStep == 3) UserData.Views = selected;
        }

        private void Back()
        {
            // Only steps 2 and 3 can go back: step 1 has no earlier step, and a failed step 4
            // already returns to 3.
            if (CurrentStep < 2 || CurrentStep > 3) return;
            StoreSelection();
            CurrentStep--;
        }

        public async Task NextAsync()
        {
            // RelayCommand is always enabled, so this check keeps a second click during step 4 or
            // 5 from starting another run.
            if (CurrentStep > 3) return;
            StoreSelection();
            if (CurrentStep < 3)
            {
                CurrentStep++;
                return;
            }
            await GenerateAndUploadAsync();
        }

        /// <summary>Step 4: generates the files, uploads them to the project's current version, and shows step 5; a failure goes back to step 3 with its message.</summary>
        private async Task GenerateAndUploadAsync()
        {
            Document doc = UserData.Current_doc;
            // Step 4 is set before any work so that IsUploadInProgress is true and NextAsync
            // ignores clicks meanwhile.
            CurrentStep = 4;
            try
            {
                // The OST_ prefix stripped in ResetToStep1 is added back, so "Walls" parses to
                // OST_Walls. A name that is no BuiltInCategory throws and ends in the catch.
                _generator.Categories = UserData.ViewSchedules.Where(s => s.IsSelected)
                    .Select(s => Enum.Parse<BuiltInCategory>("OST_" + s.ViewSchedule)).ToList();
                // Sheets come first, then views. They are looked up by sheet Name and view Title,
                // the keys used in ResetToStep1, and a missing key counts as unchecked.
                _generator.Views = ViewCollector.ExtractAllSheets(doc).Where(s => UserData.ViewSheets.GetValueOrDefault(s.Name)).Cast<View>()
                    .Concat(ViewCollector.ExtractAllViews(doc).Where(v => UserData.Views.GetValueOrDefault(v.Title))).ToList();
                _generator.Progress = Progress.UpdateProgressText;
                // A new source each run means the await below waits on this run only. It finishes
                // when the generator sets a result, and if the generator sets an exception
                // instead, that exception is rethrown into the catch.
                _generator.CompletionSource = new TaskCompletionSource<string>();
                _event.Raise();
                string output = await _generator.CompletionSource.Task;

                Progress.UpdateProgressText("Uploading...");
                var files = new List<string> { output };
                // The PDFs and the sheet metadata are sent only when some sheet or view was
                // chosen. Each PDF path is a generator-supplied name plus ".pdf" in
                // UserData.SheetPath.
                if (_generator.Views.Count > 0)
                {
                    files.AddRange(_generator.PDFNames.Select(n => Path.Combine(UserData.SheetPath, n + ".pdf")));
                    files.Add(Path.Combine(UserData.SheetPath, "Sheets_metadata.json"));
                }
                if (!await RequestHandler.UploadFiles(files))
                    throw new InvalidOperationException("The upload was refused: " + RequestHandler.LastError);
                CurrentStep = 5;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // The selections survive because StoreSelection already put them into UserData,
                // which step 3 reads back.
                CurrentStep = 3;
            }
        }
    }
}
