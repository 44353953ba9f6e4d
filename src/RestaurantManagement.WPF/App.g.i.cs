#pragma warning disable 1591

namespace RestaurantManagement.WPF {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
        private RestaurantManagement.WPF.Services.OfflineSyncWorker? _syncWorker;
        private bool _contentLoaded;
        
        /// <summary>
        /// OnStartup
        /// </summary>
        protected override void OnStartup(System.Windows.StartupEventArgs e) {
            base.OnStartup(e);
            
            // Keep the app alive while the splash window closes and the login window opens.
            // OnLastWindowClose can otherwise shut the process down during that gap.
            Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            
            // Show Splash Screen
            var splash = new RestaurantManagement.WPF.Views.SplashView();
            splash.Show();
            
            try
            {
                splash.UpdateStatus("Preparing staff login...", 100);
                
                // Show Login
                var loginViewModel = new RestaurantManagement.WPF.ViewModels.LoginViewModel(new RestaurantManagement.WPF.Services.HybridDataService());
                var loginView = new RestaurantManagement.WPF.Views.LoginView(loginViewModel);

                // Close Splash *after* Login is created but BEFORE login UI is shown.
                splash.Close();
                    
                // Show Login Modal
                var success = loginView.ShowDialog();
                    
                if (success == true)
                {
                    _syncWorker = new RestaurantManagement.WPF.Services.OfflineSyncWorker();
                    _syncWorker.Start();

                    // Open Main Window
                    var mainWindow = new RestaurantManagement.WPF.Views.MainWindow();
                    Current.MainWindow = mainWindow;

                    // After the main shell is visible, the app owns lifetime normally.
                    Current.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
                    mainWindow.Show();
                    _ = SynchronizeTenantCacheAsync();
                }
                else
                {
                    // User cancelled login
                    Shutdown();
                }
            }
            catch (Exception)
            {
                // If unexpected crash, close splash and shutdown
                splash.Close();
                Shutdown();
            }
        }

        protected override void OnExit(System.Windows.ExitEventArgs e)
        {
            _syncWorker?.Stop();
            base.OnExit(e);
        }

        private static async System.Threading.Tasks.Task SynchronizeTenantCacheAsync()
        {
            try
            {
                var dataSyncService = new RestaurantManagement.WPF.Services.DataSyncService();
                await dataSyncService.SyncAllDataAsync();
            }
            catch
            {
            }
        }
        
        public static void ChangeLanguage(string culture)
        {
            var dict = new System.Windows.ResourceDictionary();
            switch (culture)
            {
                case "en-US": dict.Source = new Uri("Resources/Langs/en-US.xaml", UriKind.Relative); break;
                case "my-MM": dict.Source = new Uri("Resources/Langs/my-MM.xaml", UriKind.Relative); break;
                default: dict.Source = new Uri("Resources/Langs/en-US.xaml", UriKind.Relative); break;
            }

            // Remove existing language dict
            var oldDict = Current.Resources.MergedDictionaries.Where(d => d.Source != null && d.Source.OriginalString.Contains("Langs/")).ToList();
            foreach (var d in oldDict) Current.Resources.MergedDictionaries.Remove(d);

            // Add new
            Current.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RestaurantManagement.WPF;component/app.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\src\RestaurantManagement.WPF\App.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.12.0")]
        [System.STAThreadAttribute()]
        public static void Main() {
            RestaurantManagement.WPF.App app = new RestaurantManagement.WPF.App();
            app.InitializeComponent();
            app.Run();
        }
    }
}

#pragma warning restore 1591
