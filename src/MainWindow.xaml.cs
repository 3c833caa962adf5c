using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using BelveTia.Views;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;


namespace BelveTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private string _iconFilePath;
        /// <summary>
        /// Holds the TabControl taken from MainContentHost in the constructor. ShowLoading,
        /// ShowSignIn and ShowCreateProject clear the host's children, so this reference is the
        /// only way to put the same tabs and their views back. Their state survives sign-out and
        /// sign-in.
        /// </summary>
        private UIElement? _tabControlContent;
        private ViewModels.SignInViewModel? _currentSignInViewModel;
        /// <summary>Set when Quick Estimate is asked for before the tabs show.</summary>
        private bool _startEstimateWhenTabsShown;

        public string IconFilePath
        {
            get => _iconFilePath;
            set => _iconFilePath = value;
        }

        public MainWindow()
        {
            InitializeComponent();
            // Initialize PlanTier (default to Free for now); a signed-in user's plan stays
            if (!RequestHandler.SignedIn) UserData.PlanTier = 0; // 0=Free, 1=Pro
            _iconFilePath = PathHelper.GetNorvazaResourcePath("norvaza_dark.ico");
            this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(_iconFilePath, UriKind.Absolute));

            // Store the tab control content
            _tabControlContent = MainContentHost.Children[0];

            // Use existing TabControl - don't create new ones
            // Ensure Home tab (index 0) selected by default
            try { MainTabs.SelectedIndex = 0; } catch { }
            this.UpdateGenerateButtonEnabled();
            UserData.CategoriesCompletionChanged += this.UpdateGenerateButtonEnabled;
            this.Closed += (s, e) => UserData.CategoriesCompletionChanged -= this.UpdateGenerateButtonEnabled;
            try { this.InitializeTopBarLabels(); } catch {}
            // Always check auth state on launch
            this.Loaded += MainWindow_Loaded;

            this.Closing += MainWindow_Closing;
        }


        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Show loading first
            var loadingElement = ShowLoading();

            // Starts at 0 so that a failed auth check shows the sign-in view.
            int status = 0;
            try {
                status = await DataSaver.WindowToOpen();
            }
            catch {
                status = 0;
            }

            // Fade out loading after auth check completes
            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // The next view is chosen only after the loading element has faded out. status is
            // captured from the await above. 0 means sign-in (a thrown exception also lands here),
            // 1 means main tabs, 2 means create project, and any other value falls back to the
            // main tabs.
            fadeOutAnimation.Completed += (s, args) =>
            {
                // initialize labels now that user/auth data may be available
                this.InitializeTopBarLabels();

                if (status == 0)
                {
                    // Show sign in view
                    ShowSignIn();
                }
                else if (status == 1)
                {
                    // Show main tab view
                    ShowMainTabs();
                    // ensure Generate button state initialized
                    this.UpdateGenerateButtonEnabled();
                }
                else if (status == 2)
                {
                    // Show create view
                    ShowCreateProject();
                }
                else
                {
                    // Default fallback to main tabs
                    ShowMainTabs();
                }
            };

            loadingElement.BeginAnimation(OpacityProperty, fadeOutAnimation);
            
        }

        // Initialize the top bar username and current project labels from UserData
        private void InitializeTopBarLabels()
        {
            try
            {
                // Find UserNameText and ProjectNameText by name within the visual tree
                if (this.FindName("UserNameText") is TextBlock userNameTb)
                {
                    userNameTb.Text = string.IsNullOrWhiteSpace(UserData.Username) ? "Anonymous" : UserData.Username;
                }
                if (this.FindName("ProjectNameText") is TextBlock projNameTb)
                {
                    projNameTb.Text = string.IsNullOrWhiteSpace(UserData.Current_project_name) ? "No project" : UserData.Current_project_name;
                }

                // PlanBadgeText reflects actual plan state
                if (this.FindName("PlanBadgeText") is TextBlock planTb)
                {
                    planTb.Text = UserData.PlanLabel;
                    // Only 1 counts as Pro here. Any other tier gets the Free badge colours.
                    bool isPro = UserData.PlanTier == 1; // 1=Pro

                    // Update badge background based on plan
                    var lightGrayBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(203, 213, 225));
                    var darkTextBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(15, 23, 42));

                    if (this.FindName("PlanBadgeBorder") is Border badgeBorder)
                    {
                        if (isPro)
                        {
                            // Pro plan: Primary color gradient, white text
                            try
                            {
                                // PrimaryGradientBrush is defined in MainWindow.xaml's resources.
                                badgeBorder.Background = (System.Windows.Media.Brush)this.FindResource("PrimaryGradientBrush");
                            }
                            catch
                            {
                                badgeBorder.Background = lightGrayBrush;
                            }
                            planTb.Foreground = System.Windows.Media.Brushes.White;
                        }
                        else
                        {
                            // Free plan: Light gray background, dark text
                            badgeBorder.Background = lightGrayBrush;
                            planTb.Foreground = darkTextBrush;
                        }
                    }
                }
            }
            catch { }
        }

        private void ShowSignIn()
        {
            // Hide top bar for sign-in experience
            try { if (this.TopBarGrid != null) this.TopBarGrid.Visibility = Visibility.Collapsed; } catch { }
            MainContentHost.Children.Clear();
            // A new SignInView is built on every call, including after logout, so its view model
            // starts fresh each time.
            var signInView = new Views.SignInView(1);
            // Subscribe to ViewModel's navigation events
            _currentSignInViewModel = signInView.DataContext as ViewModels.SignInViewModel;
            if (_currentSignInViewModel != null)
            {
                // All three navigation events from the view model go to the same handler.
                // DataSaver.WindowToOpen then decides the real destination after login. These
                // handlers are never removed, but each call builds a new SignInView and view
                // model.
                _currentSignInViewModel.OnNavigateToSync += OnLoginSuccess;
                _currentSignInViewModel.OnNavigateToCreateProject += OnLoginSuccess;
                _currentSignInViewModel.OnNavigateToSharedParam += OnLoginSuccess;
            }
            signInView.Opacity = 0;
            MainContentHost.Children.Add(signInView);

            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            signInView.BeginAnimation(OpacityProperty, fadeInAnimation);
        }

        private void OnLoginSuccess()
        {
            // Update login state to determine correct estimation button availability
            UserData.IsLoggedIn = true;
            Application.UpdateLogoutButtonState();
            // Fade out login view and then call DataSaver's WindowToOpen function to determine which window to open next
            var signInView = MainContentHost.Children.Count > 0
                ? MainContentHost.Children[0]
                : null;

            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }

            };

            fadeOutAnimation.Completed += async (s, args) =>
            {
                // The sign-in view model's loading flag is cleared before the main content is
                // replaced.
                if (_currentSignInViewModel != null)
                {
                    _currentSignInViewModel.IsLoading = false;
                }
                // The destination is checked again after login. Status 2 opens project creation,
                // and every other value, including 0, opens the main tabs. A failed check goes
                // back to sign-in, as at launch.
                int status;
                try
                {
                    status = await DataSaver.WindowToOpen();
                }
                catch
                {
                    ShowSignIn();
                    return;
                }
                if (status == 2)
                {
                    ShowCreateProject();
                }
                else
                {
                    ShowMainTabs();
                    // Ensure Generate button reflects estimate data on new session
                    this.UpdateGenerateButtonEnabled();
                }
            };

            // If the host has no children, no animation runs and Completed never fires, so no
            // navigation happens.
            signInView?.BeginAnimation(OpacityProperty, fadeOutAnimation);
        }
        // =============================
        // Loading animation
        // =============================

        private UIElement ShowLoading()
        {
            // Hide top bar before loading to avoid double header
            try { if (this.TopBarGrid != null) this.TopBarGrid.Visibility = Visibility.Collapsed; } catch { }
            MainContentHost.Children.Clear();

            var container = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Orientation = Orientation.Horizontal,
            };

            var dotsContainer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 0, 12, 0)
            };

            // Each dot's fade starts 200 ms after the previous one, at 0, 200 and 400 ms. Each
            // fade lasts 600 ms and reverses, which gives a rolling pulse across the three dots.
            for (int i = 0; i < 3; i++)
            {
                // for-loop to create flashing dots
                var dot = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                    Margin = new System.Windows.Thickness(2, 0, 2, 0)
                };

                var dotAnimation = new DoubleAnimation
                {
                    From = 0.3,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(600),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(i * 200)
                };

                dot.BeginAnimation(OpacityProperty, dotAnimation);
                dotsContainer.Children.Add(dot);
            }

            var loadingText = new TextBlock
            {
                Text = "Loading...",
                FontSize = 16,
                FontFamily = new System.Windows.Media.FontFamily("Inter"),
                Foreground = new System.Windows.Media.SolidColorBrush(Color.FromRgb(15, 23, 42)),
                VerticalAlignment = VerticalAlignment.Center
            };

            container.Children.Add(dotsContainer);
            container.Children.Add(loadingText);
            MainContentHost.Children.Add(container);

            return container;
        }

        // Show the main tab control
        private void ShowMainTabs()
        {
            MainContentHost.Children.Clear();
            // Show the top bar grid
            try { if (this.TopBarGrid != null) this.TopBarGrid.Visibility = Visibility.Visible; } catch { }
            // This requires the constructor to have stored the tabs first. The opacity starts at 0
            // so the 300 ms fade-in below starts from invisible, not from the last opacity left on
            // the shared element.
            _tabControlContent!.Opacity = 0;
            MainContentHost.Children.Add(_tabControlContent);
            // Re-initialize labels in case UserData changed
            this.InitializeTopBarLabels();
            // Ensure the default tab is the first one
            try { this.MainTabs.SelectedIndex = 0; } catch { }

            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };

            _tabControlContent.BeginAnimation(OpacityProperty, fadeInAnimation);
            if (_startEstimateWhenTabsShown) this.StartEstimateGeneration();
        }

        private void ShowCreateProject()
        {
            // Hide top bar for project creation experience
            try { if (this.TopBarGrid != null) this.TopBarGrid.Visibility = Visibility.Collapsed; } catch { }
            MainContentHost.Children.Clear();
            var createView = new Views.CreateProjectView();
            // Subscribe to ViewModel's navigation events
            var viewModel = createView.DataContext as ViewModels.CreateProjectViewModel;
            if (viewModel != null)
            {
                viewModel.OnNavigateToSync += OnCreateProjectSuccess;
            }
            createView.Opacity = 0;
            MainContentHost.Children.Add(createView);

            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            createView.BeginAnimation(OpacityProperty, fadeInAnimation);
        }

        private void OnCreateProjectSuccess()
        {
            var createView = MainContentHost.Children.Count > 0
                ? MainContentHost.Children[0]
                : null;

            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            fadeOutAnimation.Completed += (s, args) =>
            {
                ShowMainTabs();
            };

            // The first child of the host is expected to be the CreateProjectView that raised the
            // event. Its fade-out Completed handler is what brings back the main tabs.
            createView.BeginAnimation(OpacityProperty, fadeOutAnimation);
        }

        // =============================
        // Manual Navigation
        // =============================

        public void OpenSyncWindow()
        {
            // Not used anymore
        }

        public void OpenCreateProjectWindow()
        {
            // Not used anymore
        }

        public void OpenSignInWindow()
        {
            // Not used anymore
        }

        //Handler for Log Out button click. Signs out, deletes auth token and displays Sign In view
        internal void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                try { DataSaver.ClearAuth(); } catch { }
                UserData.IsLoggedIn = false;
                RequestHandler.SignedIn = false;
                // Sign-out clears the auth state in memory after DataSaver.ClearAuth. A failure in
                // ClearAuth is swallowed and does not stop the rest of the sign-out.
                RequestHandler.AuthToken = string.Empty;
                Application.UpdateLogoutButtonState();
                ShowSignIn();
            }
            catch { }
        }

        //Handler for Settings button click, opens Settings view
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateToSettingsTab(0);
        }

        private void UserPill_Click(object sender, MouseButtonEventArgs e)
        {
            NavigateToSettingsTab(2);
        }

        // Handler for top-bar Back button; navigates to Home (index 0)
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.NavigateToTab(0);
            }
            catch { }
        }

        // Handler for top-bar Estimation button; navigates to Estimation (index 4)
        private void EstimateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DoGenerateEstimate();
            }
            catch { }
        }

        /// <summary>
        /// Public method to trigger the Generate Estimate button's click event programmatically
        /// </summary>
        public void DoGenerateEstimate()
        {
            try
            {
                // Only navigate if the button is enabled
                if (this.GenerateEstimateButtonTop != null && !this.GenerateEstimateButtonTop.IsEnabled) return;
                this.NavigateToTab(4);
            }
            catch { }
        }

        public void StartEstimateGeneration()
        {
            // Until the start-up (or sign-in, or project creation) shows the tabs, the estimate
            // waits for ShowMainTabs.
            if (!IsLoaded || !MainContentHost.Children.Contains(_tabControlContent))
            {
                _startEstimateWhenTabsShown = true;
                return;
            }
            _startEstimateWhenTabsShown = false;
            try
            {
                Console.WriteLine("[MainWindow] StartEstimateGeneration invoked.");
                // 1. Navigate to the tab
                this.NavigateToTab(3);

                // 2. Find the QuickEstimateView and start it
                if (this.MainTabs != null && this.MainTabs.Items.Count > 3)
                {
                    var estimateTab = this.MainTabs.Items[3] as System.Windows.Controls.TabItem;
                    if (estimateTab?.Content is Views.QuickEstimateView quickView)
                    {
                        Console.WriteLine("[MainWindow] QuickEstimateView found. Starting...");
                        quickView.Start();
                        Console.WriteLine("[MainWindow] QuickEstimateView.Start() called.");
                    }
                    else
                    {
                        Console.WriteLine("[MainWindow] Estimate tab content is not QuickEstimateView.");
                    }
                }
                else
                {
                    Console.WriteLine("[MainWindow] Estimate tab not found at index 3.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[MainWindow] StartEstimateGeneration error: " + ex.Message);
            }
        }

        // Evaluate whether any category has the MasterFormat parameter (meaning schedule filled)
        private bool HasAnyFilledSchedule()
        {
            try
            {
                if (UserData.Current_doc == null) return false;
                foreach (var cat in UserData.Categories)
                {
                    // The button is enabled by the first category whose DoesParameterExist result
                    // is exactly 1. With no open document or no categories, it stays disabled.
                    int exists = BelveTia.SharedParam.DoesParameterExist(UserData.Current_doc, cat, "MasterFormat");
                    if (exists == 1) return true;
                }
            }
            catch { }
            return false;
        }

        // Update Generate button enabled state and opacity based on schedule fill
        internal void UpdateGenerateButtonEnabled()
        {
            try
            {
                if (this.GenerateEstimateButtonTop == null) return;
                bool anyFilled = this.HasAnyFilledSchedule();
                this.GenerateEstimateButtonTop.IsEnabled = anyFilled;
                this.GenerateEstimateButtonTop.Opacity = anyFilled ? 1.0 : 0.5;
                // Provide a clear tooltip explaining why the button is enabled/disabled
                this.GenerateEstimateButtonTop.ToolTip = anyFilled ? "Generate Estimate" : "Complete at least one category in Database Matching to enable";
            }
            catch { }
        }

        // Navigate to a tab index while applying safeguards (prompt when leaving Categories or Modeling)
        private void NavigateToTab(int targetIndex)
        {
            var tabControl = this.MainTabs;
            if (tabControl == null) return;
            int current = tabControl.SelectedIndex;

            // If leaving Categories (index 0)
            if (current == 0 && targetIndex != 0)
            {
                if (tabControl.Items.Count > 0 && tabControl.Items[0] is TabItem categoriesTab && categoriesTab.Content is Views.SharedParamView sp)
                {
                    if (sp.Unsaved)
                    {
                        var result = System.Windows.MessageBox.Show(
                            "You have unsaved changes. Click OK to discard changes and leave, or Cancel to stay and save your work.",
                            "Unsaved Changes",
                            MessageBoxButton.OKCancel,
                            MessageBoxImage.Warning);
                        if (result == MessageBoxResult.OK)
                        {
                            sp.Unsaved = false;
                            // Rebind categories view when navigating away: re-trigger selection so items reload from doc
                            if (sp.ParameterGroupComboBox != null && sp.ParameterGroups != null && sp.ParameterGroups.Count > 1)
                            {
                                var prev = sp.ParameterGroupComboBox.SelectedItem;
                                sp.ParameterGroupComboBox.SelectedItem = sp.ParameterGroups[1];
                                sp.ParameterGroupComboBox.SelectedItem = prev;
                            }
                            tabControl.SelectedIndex = targetIndex;
                        }
                        // This returns whether or not the user chose OK. On OK the tab was already
                        // set above. On Cancel the user stays on Categories, and the Modeling
                        // check below must not run.
                        return;
                    }
                }
            }

            // If leaving Modeling (index 2)
            if (current == 2 && targetIndex != 2)
            {
                if (tabControl.Items.Count > 2 && tabControl.Items[2] is TabItem modelingTab && modelingTab.Content is Views.SaveAndSyncView saveAndSync)
                {
                    // Check if upload is in progress (step 4 is processing step)
                    if (saveAndSync.DataContext is ViewModels.SaveAndSyncViewModel vm)
                    {
                        if (vm.IsUploadInProgress())
                        {
                            var result = System.Windows.MessageBox.Show(
                                "Changes are being made. Do not close this window. Click OK to continue with the upload process, or Cancel to stay on this page.",
                                "Upload in Progress",
                                MessageBoxButton.OKCancel,
                                MessageBoxImage.Warning);
                            if (result == MessageBoxResult.OK)
                            {
                                // Reset to step 1 when leaving Modeling tab
                                vm.ResetToStep1();
                                tabControl.SelectedIndex = targetIndex;
                            }
                            return;
                        }
                        
                        // Normal state - reset to step 1
                        vm.ResetToStep1();
                    }
                }
            }

            tabControl.SelectedIndex = targetIndex;
        }

        // Navigate to Project Settings tab and open specific sub-page
        private void NavigateToSettingsTab(int openPage)
        {
            try
            {
                // Negative page indexes are ignored. openPage sets the same index on both
                // SettingsNav and SettingsTabs, so the two controls must list their pages in the
                // same order.
                if (openPage < 0) return;
                // This goes through NavigateToTab, so the unsaved-changes and upload prompts still
                // apply. If the user cancels, the settings page index is still changed on the
                // Project Settings view below.
                this.NavigateToTab(1);
                try
                {
                    if (this.MainTabs != null && this.MainTabs.Items.Count > (openPage - 1))
                    {
                        var tab = this.MainTabs.Items[1] as TabItem;
                        if (tab?.Content is Views.ProjectSettingsView view)
                        {
                            var nav = view.FindName("SettingsNav") as ListBox;
                            var tabs = view.FindName("SettingsTabs") as TabControl;
                            // Set SelectedIndex to jump to the page
                            if (nav != null) nav.SelectedIndex = openPage;
                            if (tabs != null) tabs.SelectedIndex = openPage;
                        }
                    }
                }
                catch { }
            }
            catch { }
        }



        // Check for unsaved changes and upload in progress when window is closing
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Check Categories view for unsaved changes
            if (CheckForUnsavedChanges())
            {
                // Both prompts can show in one close. Choosing OK on the second prompt does not
                // undo a Cancel from the first, because e.Cancel is only ever set to true here.
                var result = System.Windows.MessageBox.Show(
                    "You have unsaved changes. Click OK to discard changes and close, or Cancel to stay and save your work.",
                    "Unsaved Changes",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }

            // Check Modeling view for upload in progress (step 4)
            if (CheckForUploadInProgress())
            {
                var result = System.Windows.MessageBox.Show(
                    "Changes are being made. Do not close this window. Click OK to continue with the upload process, or Cancel to stay and continue.",
                    "Upload in Progress",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }



        // Check if there are unsaved changes in Categories view
        private bool CheckForUnsavedChanges()
        {
            if (this.MainContentHost.Children.Count > 0)
            {
                // This only finds the tabs while ShowMainTabs has them in the host. During
                // loading, sign-in or project creation the first child is a different element, so
                // the check returns false and closing is never blocked then.
                var tabControl = this.MainContentHost.Children[0] as TabControl;
                if (tabControl != null && tabControl.Items.Count > 0)
                {
                    var categoriesTab = tabControl.Items[0] as TabItem;
                    if (categoriesTab?.Content is Views.SharedParamView sharedParamView)
                    {
                        return sharedParamView.Unsaved;
                    }
                }
            }
            return false;
        }

        // Check if upload is in progress in Modeling view (Save & Sync)
        // Step 4 specifically means the final processing step is actively running
        private bool CheckForUploadInProgress()
        {
            if (this.MainContentHost.Children.Count > 0)
            {
                // As in CheckForUnsavedChanges, the upload check only applies while the tab
                // control is the host's first child.
                var tabControl = this.MainContentHost.Children[0] as TabControl;
                if (tabControl != null && tabControl.Items.Count > 2)
                {
                    var modelingTab = tabControl.Items[2] as TabItem;
                    if (modelingTab?.Content is Views.SaveAndSyncView modelingView)
                    {
                        if (modelingView.DataContext is ViewModels.SaveAndSyncViewModel vm)
                        {
                            // Check if we're actually in the processing step (step 4)
                            return vm.IsUploadInProgress();
                        }
                    }
                }
            }
            return false;
        }

        // Handle tab selection changes to refresh content when needed
        private void TabControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0 && e.AddedItems[0] is TabItem selectedTab)
            {
                // If settings tab selected, refresh its contents
                if (selectedTab.Header?.ToString() == "Project Settings")
                {
                    if (selectedTab.Content is Views.ProjectSettingsView projectSettingsView)
                    {
                        var settingsViewModel = projectSettingsView.DataContext as ViewModels.ProjectSettingsViewModel;
                        settingsViewModel?.RefreshSettings();
                    }
                }

                // Keep top-bar Back button visibility/state in sync with selected tab
                try
                {
                    if (this.TopBackButton != null && this.MainTabs != null)
                    {
                        // This reads MainTabs.SelectedIndex. Selection events that bubble up from
                        // nested TabControls, such as the settings page tabs, also reach this
                        // handler and only re-sync the Back button.
                        bool isHome = (this.MainTabs.SelectedIndex == 0);
                        this.TopBackButton.IsEnabled = !isHome;
                        this.TopBackButton.Opacity = isHome ? 0.5 : 1.0;
                    }
                }
                catch { }
            }
        }

        // Guard TabItem clicks: prompt when leaving Categories (0) or Modeling (2)
        private void TabItem_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is TabItem clickedItem)
            {
                var parentTabControl = FindParent<TabControl>(clickedItem);
                if (parentTabControl != null)
                {
                    // The index comes from the item container, so it matches positions in Items.
                    // The guards below assume Categories is at 0 and Modeling at 2.
                    int clickedIndex = parentTabControl.ItemContainerGenerator.IndexFromContainer(clickedItem);
                    int current = parentTabControl.SelectedIndex;

                    // Leaving Categories (0)
                    if (current == 0 && clickedIndex != 0)
                    {
                        if (parentTabControl.Items[0] is TabItem categoriesTab && categoriesTab.Content is Views.SharedParamView sp && sp.Unsaved)
                        {
                            // The click is marked handled before the prompt so the TabControl does
                            // not switch tabs by itself. A switch only happens below, and only
                            // when the user chooses OK.
                            e.Handled = true;
                            var result = System.Windows.MessageBox.Show(
                                "You have unsaved changes. Click OK to discard changes and leave, or Cancel to stay and save your work.",
                                "Unsaved Changes",
                                MessageBoxButton.OKCancel,
                                MessageBoxImage.Warning);
                            if (result == MessageBoxResult.OK)
                            {
                                sp.Unsaved = false;
                                // Rebind categories view when navigating away
                                if (sp.ParameterGroupComboBox != null && sp.ParameterGroups != null && sp.ParameterGroups.Count > 1)
                                {
                                    var prev = sp.ParameterGroupComboBox.SelectedItem;
                                    sp.ParameterGroupComboBox.SelectedItem = sp.ParameterGroups[1];
                                    sp.ParameterGroupComboBox.SelectedItem = prev;
                                }
                                parentTabControl.SelectedIndex = clickedIndex;
                            }
                            return;
                        }
                    }

                    // Leaving Modeling (2)
                    if (current == 2 && clickedIndex != 2)
                    {
                        if (parentTabControl.Items[2] is TabItem modelingTab && modelingTab.Content is Views.SaveAndSyncView saveAndSync)
                        {
                            if (saveAndSync.DataContext is ViewModels.SaveAndSyncViewModel vm)
                            {
                                if (vm.IsUploadInProgress())
                                {
                                    // The default tab switch is suppressed here as well. On Cancel
                                    // the user stays on Modeling and the upload state is left
                                    // untouched.
                                    e.Handled = true;
                                    var result = System.Windows.MessageBox.Show(
                                        "Changes are being made. Do not close this window. Click OK to continue with the upload process, or Cancel to stay on this page.",
                                        "Upload in Progress",
                                        MessageBoxButton.OKCancel,
                                        MessageBoxImage.Warning);
                                    if (result == MessageBoxResult.OK)
                                    {
                                        vm.ResetToStep1();
                                        parentTabControl.SelectedIndex = clickedIndex;
                                    }
                                    return;
                                }
                                // Reset to step 1 if not in progress
                                vm.ResetToStep1();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This walks up the visual tree one parent at a time. It returns null when it reaches the
        /// root without finding a T.
        /// </summary>
        private T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;

            if (parent is T parentOfType)
                return parentOfType;

            return FindParent<T>(parent);
        }

    }
}
