/*
 * CreateAsync checks the zip code first and sends nothing when the check fails. On success of
 * CreateProject, it stores the typed code, loads the versions and then navigates, while IsLoading
 * covers the service calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BelveTia.Utilities;

namespace BelveTia.ViewModels
{
    /// <summary>
    /// Creates the service's project for UserData.Current_project_name from a five-digit zip code,
    /// stores the zip code with DataSaver, loads the versions and raises OnNavigateToSync.
    /// </summary>
    public class CreateProjectViewModel : ViewModelBase
    {
        private string _zipcode = string.Empty;
        private string _errorMessage = string.Empty;
        private bool _isLoading;

        public CreateProjectViewModel()
        {
            CreateCommand = new RelayCommand(CreateAsync);
        }

        public event Action OnNavigateToSync;

        public ICommand CreateCommand { get; }
        public string ProjectName => UserData.Current_project_name;
        public string Zipcode { get => _zipcode; set => SetField(ref _zipcode, value); }
        public string ErrorMessage { get => _errorMessage; set => SetField(ref _errorMessage, value); }
        public bool IsLoading { get => _isLoading; set => SetField(ref _isLoading, value); }

        public async Task CreateAsync()
        {
            string zip = Zipcode?.Trim() ?? string.Empty;
            // Trimmed, then exactly five char.IsDigit characters: " 02139 " passes and "2139"
            // fails. IsDigit also accepts non-Latin decimal digits.
            if (zip.Length != 5 || !zip.All(char.IsDigit))
            {
                ErrorMessage = "Enter a five-digit zip code.";
                return;
            }
            ErrorMessage = string.Empty;
            IsLoading = true;
            try
            {
                // The service receives ZipcodeMapper's code, while DataSaver stores the code the
                // user typed.
                if (!await RequestHandler.CreateProject(UserData.Current_project_name, ZipcodeMapper.GetBestZipcode(zip)))
                {
                    ErrorMessage = "The project could not be created: " + RequestHandler.LastError;
                    return;
                }
                DataSaver.SetZipCode(UserData.Current_project_name, zip);
                // The list is ignored, so navigation happens even when there are no versions.
                await RequestHandler.GetProjectVersionAsList();
                OnNavigateToSync?.Invoke();
            }
            finally
            {
                // Resets IsLoading even when GetProjectVersionAsList throws, and the exception
                // still propagates.
                IsLoading = false;
            }
        }
    }
}
