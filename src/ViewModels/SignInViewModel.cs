/*
 * Checks the entered user name and password, signs in through RequestHandler, then asks DataSaver
 * which window comes next and raises one of three navigation events for the view to act on.
 * IsLoading is reset only on failure paths, so it stays true once navigation is raised.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace BelveTia.ViewModels
{
    /// <summary>
    /// Signs in through RequestHandler, then raises the navigation event that DataSaver's
    /// WindowToOpen (mode 1, the main window) or WindowToOpenSharedParam (any other mode) decides.
    /// </summary>
    public class SignInViewModel : ViewModelBase
    {
        /// <summary>
        /// A value of 1 follows the main window's choice; any other value follows the shared
        /// parameter one.
        /// </summary>
        private readonly int _mode;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _errorMessage = string.Empty;
        private bool _isLoading;

        public SignInViewModel(int mode)
        {
            _mode = mode;
            SignInCommand = new RelayCommand(SignInAsync);
        }

        public event Action OnNavigateToSync;
        public event Action OnNavigateToCreateProject;
        public event Action OnNavigateToSharedParam;

        public ICommand SignInCommand { get; }
        public string Username { get => _username; set => SetField(ref _username, value); }
        public string Password { get => _password; set => SetField(ref _password, value); }
        public string ErrorMessage { get => _errorMessage; set => SetField(ref _errorMessage, value); }
        public bool IsLoading { get => _isLoading; set => SetField(ref _isLoading, value); }

        public async Task SignInAsync()
        {
            // A user name of only spaces is refused, but the password is only checked for being
            // empty, since spaces may be part of it.
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "Enter your user name and password.";
                return;
            }
            ErrorMessage = string.Empty;
            IsLoading = true;
            // The user name is trimmed before sending; the password is sent as typed.
            if (!await RequestHandler.SignIn(Username.Trim(), Password))
            {
                ErrorMessage = "Sign-in failed: " + RequestHandler.LastError;
                IsLoading = false;
                return;
            }

            // In this mode, only a result of 1 navigates, and any other result returns with no
            // message and IsLoading still true.
            if (_mode != 1)
            {
                if (await DataSaver.WindowToOpenSharedParam() == 1) OnNavigateToSharedParam?.Invoke();
                return;
            }
            // 2 opens project creation and 1 opens sync. Any other value shows RequestHandler's
            // last error and re-enables the form.
            int window = await DataSaver.WindowToOpen();
            if (window == 2) OnNavigateToCreateProject?.Invoke();
            else if (window == 1) OnNavigateToSync?.Invoke();
            else
            {
                ErrorMessage = "Sign-in failed: " + RequestHandler.LastError;
                IsLoading = false;
            }
        }
    }
}
