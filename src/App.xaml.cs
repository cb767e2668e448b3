/*
 * Builds a generic host in the constructor with Serilog logging, layered JSON and environment
 * configuration, and all service, view-model and window registrations. OnStartup then reads launch
 * switches, shows a splash, starts the host and routes to the main window, the registration or
 * auto-registration window, or an exit, based on stored CLIENT/STATION preferences, an upgrade
 * check and a status validation. Every exit path goes through ShutdownWithoutConfirmation. It
 * lazily builds one ShutdownCoordinator around CleanupAsync and Shutdown. The cleanup cancels the
 * shared lifetime token, stops the background processors, and then stops and disposes the host.
 * ShutdownMode stays explicit throughout, so closing a window never ends the process by itself.
 */
using ZenbeVo.Desktop.Helpers;
using ZenbeVo.Desktop.Models;
using ZenbeVo.Desktop.Services;
using ZenbeVo.Desktop.ViewModels;
using ZenbeVo.Desktop.Views;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using System.Windows;
using System.Windows.Threading;

namespace ZenbeVo.Desktop
{
    public partial class App : Application
    {
        /// <summary>
        /// One process-wide source shared through ApplicationLifetimeToken. It is cancelled as the
        /// first cleanup stage, so work given this token, such as the message scheduler, sees the
        /// shutdown before the services it uses are stopped.
        /// </summary>
        private static readonly CancellationTokenSource LifetimeCancellation = new();

        /// <summary>
        /// Assigned in the constructor and disposed in the last cleanup stage; the null-forgiving
        /// uses below rely on it being set before any other member runs.
        /// </summary>
        private IHost? _host;
        /// <summary>
        /// Null means closed or never created; CloseSplash clears it, so it can be called any
        /// number of times.
        /// </summary>
        private SplashWindow? _splashWindow;
        /// <summary>
        /// Created on the first shutdown request and then reused, so repeated requests all reach
        /// the same coordinator instead of starting a second cleanup.
        /// </summary>
        private ShutdownCoordinator? _shutdownCoordinator;

        public App()
        {
            // The environment name is resolved first because both the log setup and the host use
            // it. ApplicationLog must be initialized before the handler below and before
            // AddSerilog reads ApplicationLog.Logger.
            string hostingEnvironment = ResolveHostingEnvironment();
            ApplicationLog.Initialize(hostingEnvironment);
            // The handler only logs and leaves args.Handled false, so WPF's default handling of
            // the exception still follows.
            DispatcherUnhandledException += (_, args) =>
                ApplicationLog.Logger.Fatal(args.Exception, "Unhandled WPF dispatcher exception");

            // The content root is the executable's folder, so the default appsettings files and
            // appsettings.Local.json are found beside the binary whatever the working directory
            // is.
            _host = Host.CreateDefaultBuilder()
                .UseContentRoot(AppContext.BaseDirectory)
                .UseEnvironment(hostingEnvironment)
                .ConfigureLogging(logging =>
                {
                    // The default providers are removed so log output goes only to Serilog. The
                    // Trace minimum passes every level through and leaves filtering to the Serilog
                    // configuration.
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Trace);
                    // dispose: false because ApplicationLog keeps ownership of the logger and
                    // closes it itself in OnExit.
                    logging.AddSerilog(ApplicationLog.Logger, dispose: false);
                })
                .ConfigureAppConfiguration((_, config) =>
                {
                    // Sources added later override earlier ones: appsettings.Local.json overrides
                    // the default appsettings files, and environment variables added next override
                    // both.
                    config.AddJsonFile("appsettings.Local.json", optional: true, reloadOnChange: true);
                    config.AddEnvironmentVariables();
                })
                .ConfigureServices((context, services) =>
                {
                    // Options
                    services.Configure<ZenbeVoApiOptions>(
                        context.Configuration.GetSection("ZenbeVoApi"));

                    // All three typed clients take their primary handler from
                    // ZenbeVoHttpClientHandler.Create, so they share one handler setup.
                    services.AddHttpClient<IZenbeVoApiService, ZenbeVoApiService>()
                        .ConfigurePrimaryHttpMessageHandler(ZenbeVoHttpClientHandler.Create);

                    services.AddHttpClient<IMessageContentClient, MessageContentClient>()
                        .ConfigurePrimaryHttpMessageHandler(ZenbeVoHttpClientHandler.Create);

                    services.AddHttpClient<IInstallerUpdateService, InstallerUpdateService>(client =>
                    {
                        // Raised well above HttpClient's default of 100 seconds for this client
                        // only; the other two keep the default.
                        client.Timeout = TimeSpan.FromMinutes(15);
                    }).ConfigurePrimaryHttpMessageHandler(ZenbeVoHttpClientHandler.Create);

                    // The Ad1 remove list is parsed once from ZenbeVoApi options when the
                    // singleton is first resolved, so later option reloads do not change it.
                    services.AddSingleton<IGlobalState>(sp =>
                    {
                        var apiOptions = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<ZenbeVoApiOptions>>().Value;
                        return new GlobalState
                        {
                            Ad1RemoveFields = GlobalState.ParseAd1RemoveFields(apiOptions.Ad1RemoveList)
                        };
                    });
                    // Each singleton lives as long as the host and is disposed with it. The
                    // auto-push monitor, scheduled parts processor and message scheduler are also
                    // stopped explicitly in CleanupAsync before the host goes.
                    services.AddSingleton<IHardwareInfoService, WmiHardwareInfoService>();
                    services.AddSingleton<IPreferencesService, RegistryPreferencesService>();
                    services.AddSingleton<IClosingProgress, ClosingProgress>();
                    services.AddSingleton<ILocalizationService, LocalizationService>();
                    services.AddSingleton<IRuntimePreferencesService, RegistryRuntimePreferencesService>();
                    services.AddSingleton<IWorkstationUpgradeCoordinator, WorkstationUpgradeCoordinator>();
                    services.AddSingleton<IEmsFileService, EmsFileService>();
                    services.AddSingleton<PushActivity>();
                    services.AddSingleton<EstimateFileDetector>();
                    services.AddSingleton<IAdjustmentLineItemRules, AdjustmentLineItemRules>();
                    services.AddSingleton<IAdjustmentPushService, AdjustmentPushService>();
                    services.AddSingleton<IPartsMatchState, PartsMatchState>();
                    services.AddSingleton<IScheduledPartsProcessor, ScheduledPartsProcessor>();
                    services.AddSingleton<IAutoPushEstimateProcessor, AutoPushEstimateProcessor>();
                    services.AddSingleton<IAutoPushProgressStore, AutoPushProgressStore>();
                    services.AddSingleton<IAutoPushMonitor, AutoPushMonitor>();
                    services.AddSingleton<IMessageClock, SystemMessageClock>();
                    services.AddSingleton<IBrowserLauncher, SystemBrowserLauncher>();
                    services.AddSingleton<IPromotionalMessageScheduler, PromotionalMessageScheduler>();

                    // ViewModels
                    services.AddSingleton<MainWindowViewModel>();

                    // Windows
                    services.AddTransient<MainWindow>();
                    // Windows and their view models are transient, so each resolve returns a new
                    // instance. ShowRegistrationWindow resolves the window and its view model
                    // separately and links them through DataContext. MainWindowViewModel above is
                    // a singleton, unlike the windows.
                    services.AddTransient<PreferencesViewModel>();
                    services.AddTransient<PreferencesWindow>();
                    services.AddTransient<InvoicePreferencesViewModel>();
                    services.AddTransient<InvoicePreferencesWindow>();
                    services.AddTransient<InvoiceHistoryViewModel>();
                    services.AddTransient<InvoiceHistoryWindow>();
                    services.AddTransient<AdjustmentViewModel>();
                    services.AddTransient<AdjustmentWindow>();
                    services.AddTransient<TrespassRequestViewModel>();
                    services.AddTransient<TrespassRequestWindow>();
                    services.AddTransient<InventoryMatchViewModel>();
                    services.AddTransient<InventoryMatchWindow>();
                    services.AddTransient<IssueInvoiceViewModel>();
                    services.AddTransient<IssueInvoiceWindow>();
                    services.AddTransient<RegistrationViewModel>();
                    services.AddTransient<RegistrationWindow>();
                    services.AddTransient<AutoRegistrationViewModel>();
                    services.AddTransient<AutoRegistrationWindow>();

                    services.AddTransient<SplashWindow>();
                })
                .Build();
        }

        /// <summary>
        /// These launch values are written only by ParseLaunchArgs. Their private setters keep
        /// other code read-only.
        /// </summary>
        public static string? ClientGroupId { get; private set; }
        public static bool NoIpAutoRegister { get; private set; }
        public static bool UseLocalMachineRegistry { get; private set; }
        internal static bool StartInBackground { get; private set; }
        public static string? FixMtoCType { get; private set; }
        /// <summary>
        /// Set by ShutdownWithoutConfirmation and never reset. The registration window's Closed
        /// handler checks it so that window does not request shutdown again while one is underway.
        /// </summary>
        public static bool IsForcedShutdown { get; private set; }
        public static CancellationToken ApplicationLifetimeToken => LifetimeCancellation.Token;

        public static void ShutdownWithoutConfirmation(int exitCode = 0)
        {
            // When the running Application is not this class, there is no coordinator or host to
            // use, so it falls back to a plain Shutdown with the same exit code.
            if (Current is not App app)
            {
                Current?.Shutdown(exitCode);
                return;
            }

            // A call from a background thread is queued back onto the UI thread, and the method
            // returns at once. The re-entered call then passes this check.
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => ShutdownWithoutConfirmation(exitCode)));
                return;
            }

            // Set before the coordinator runs, so Closed handlers fired by windows closing during
            // shutdown already see it.
            IsForcedShutdown = true;
            // The coordinator receives CleanupAsync and Shutdown as callbacks, plus the
            // closing-progress service, so it can show progress while cleanup runs and end the
            // application afterwards.
            app._shutdownCoordinator ??= new ShutdownCoordinator(
                app._host!.Services.GetRequiredService<IClosingProgress>(),
                app.CleanupAsync,
                app.Shutdown,
                app._host.Services.GetRequiredService<ILogger<ShutdownCoordinator>>());
            // The returned task is discarded, so this method returns before cleanup finishes, and
            // failures inside ShutdownAsync are not observed here.
            _ = app._shutdownCoordinator.ShutdownAsync(exitCode);
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Explicit mode keeps the process alive while the splash closes and dialogs come and
            // go; only a Shutdown call ends it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);

            // Parse Launch Arguments
            ParseLaunchArgs(e.Args);

            // Show Splash (Loading)
            _splashWindow = new SplashWindow();
            // The splash is created even in background mode, so the SetStatus and CloseSplash
            // calls below always have a target; it is just never shown.
            if (!StartInBackground) _splashWindow.Show();
            _splashWindow.SetStatus(Loc.Get("ms_splash_init", "Initializing ZenbeVo services..."));

            try
            {
                // Host start is inside the try, so a start failure takes the catch path and exits
                // with code 1.
                await _host!.StartAsync();

                // Initial Registration / Validation Logic
                var prefs = _host.Services.GetRequiredService<IPreferencesService>();
                // The registry scope is set before the migration and before any preference is
                // read, so every step below uses the hive chosen by registry-local-machine.
                prefs.ConfigureScope(UseLocalMachineRegistry);
                JavaRegistrationMigrator.TryMigrate(UseLocalMachineRegistry, overwrite: false);
                _host.Services.GetRequiredService<ILocalizationService>().ApplySavedLanguage(prefs);
                var globalState = _host.Services.GetRequiredService<IGlobalState>();
                // The fix-m-c switch replaces the global state's type only when it is non-blank;
                // otherwise the existing value is kept.
                if (!string.IsNullOrWhiteSpace(FixMtoCType))
                {
                    globalState.FixMtoCType = FixMtoCType;
                }

                globalState.FixMtoC = prefs.GetBoolean("FIX_M_C", false);

                string clientName = prefs.GetString("CLIENT", "");
                string stationName = prefs.GetString("STATION", "");
                Console.WriteLine($"[DEBUG] clientName='{clientName}', stationName='{stationName}'");

                // Registration counts as complete only when both CLIENT and STATION are non-blank.
                // Either one missing leads to auto-registration, which gets the client name even
                // if it is empty.
                if (string.IsNullOrWhiteSpace(clientName) || string.IsNullOrWhiteSpace(stationName))
                {
                    // Not registered
                    _splashWindow.SetStatus(Loc.Get("ms_splash_auto_reg", "Checking network auto-registration..."));
                    Console.WriteLine("[DEBUG] Attempting Auto-Registration");
                    await HandleAutoRegistrationAsync(prefs, clientName);
                }
                else
                {
                    _splashWindow.SetStatus(Loc.Get("ms_splash_license", "Validating workstation license..."));
                    var apiService = _host.Services.GetRequiredService<IZenbeVoApiService>();
                    var hardwareInfo = _host.Services.GetRequiredService<IHardwareInfoService>();
                    string machineId = hardwareInfo.GetMachineId();

                    _splashWindow.SetStatus(Loc.Get("ms_splash_updates", "Checking for ZenbeVo updates..."));
                    var upgradeCoordinator = _host.Services.GetRequiredService<IWorkstationUpgradeCoordinator>();
                    // The splash is hidden during the upgrade check and shown again afterwards
                    // unless the app started in background mode.
                    _splashWindow.Hide();
                    var upgradeResult = await upgradeCoordinator.CheckAsync(clientName, stationName, machineId, force: false);
                    // When the upgrade flow says to exit, startup stops here with exit code 0,
                    // before license validation runs.
                    if (WorkstationUpgradeFlow.ShouldExit(upgradeResult))
                    {
                        CloseSplash();
                        ShutdownWithoutConfirmation();
                        return;
                    }

                    if (!StartInBackground) _splashWindow.Show();
                    _splashWindow.SetStatus(Loc.Get("ms_splash_license", "Validating workstation license..."));
                    // The result is routed by StatusCode. A value of 1 opens the main window. A
                    // value of 426 shows the required-upgrade prompt and then exits. Any other
                    // value closes the splash and then branches on HttpStatusCode and StatusCode.
                    var response = await apiService.ValidateStatusAsync(clientName, stationName, machineId);

                    if (response.StatusCode == 1)
                    {
                        // License Active, show main window
                        if (!string.IsNullOrWhiteSpace(response.Message))
                        {
                            // Store license string
                            Current.Properties["LicenseInfo"] = response.Message;
                        }

                        _splashWindow.SetStatus(Loc.Get("ms_splash_estimates", "Loading estimates..."));
                        Console.WriteLine("[DEBUG] Opening MainWindow");
                        // ShowMainWindow is async void and not awaited, so OnStartup reaches its
                        // finally block while the main view model is still initializing.
                        ShowMainWindow();
                    }
                    else if (response.StatusCode == 426)
                    {
                        var coordinator = _host.Services.GetRequiredService<IWorkstationUpgradeCoordinator>();
                        _splashWindow.Hide();
                        await coordinator.PromptRequiredAsync(
                            clientName,
                            stationName,
                            machineId,
                            response.Message);
                        CloseSplash();
                        // Exit code 0 after the prompt, whatever the prompt returned.
                        ShutdownWithoutConfirmation();
                    }
                    else
                    {
                        CloseSplash();
                        // HttpStatusCode 403 is checked before StatusCode -99, so a response with
                        // both takes this branch and exits with code 0, not 1.
                        if (response.HttpStatusCode == 403)
                        {
                            MessageBox.Show(response.Message, Loc.Get("tt_license_error", "License Error"), MessageBoxButton.OK, MessageBoxImage.Error);
                            ShutdownWithoutConfirmation();
                        }
                        else if (response.StatusCode == -99)
                        {
                            MessageBox.Show(
                                string.IsNullOrWhiteSpace(response.Message) ? Loc.Get("ms_something_wrong", "Something went wrong. Please contact customer service.") : response.Message,
                                Loc.Get("tt_registration", "Registration"),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            ShutdownWithoutConfirmation(exitCode: 1);
                        }
                        else
                        {
                            // Failed, show registration window
                            if (!string.IsNullOrWhiteSpace(response.Message))
                            {
                                MessageBox.Show(response.Message, Loc.Get("tt_registration", "Registration"), MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                            Console.WriteLine("[DEBUG] Opening RegistrationWindow");
                            // For any other status the optional message is only a warning, and the
                            // user gets the registration window instead of an exit.
                            ShowRegistrationWindow(prefs);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Log error
                Console.WriteLine("[DEBUG] Startup Error: " + ex.ToString());
                // Any exception from host start, service resolution, the upgrade check, validation
                // or the auto-registration dialog ends here. It is written to the console, and the
                // app exits with code 1.
                CloseSplash();
                ShutdownWithoutConfirmation(1);
            }
            finally
            {
                // Keep explicit shutdown until ShutdownCoordinator finishes.
                Console.WriteLine("[DEBUG] Keeping explicit shutdown so closing progress remains visible through cleanup");
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }
        }

        /// <summary>
        /// Each call overwrites all five properties. FixMtoCType keeps FindParameter's raw result
        /// without parsing; OnStartup applies it only when it is non-blank.
        /// </summary>
        internal static void ParseLaunchArgs(string[] args)
        {
            ClientGroupId = LaunchArgs.ParseClientGroupId(LaunchArgs.FindParameter(args, "client-group-id"));
            NoIpAutoRegister = LaunchArgs.ParseBoolean(LaunchArgs.FindParameter(args, "no-ip-auto-register"));
            UseLocalMachineRegistry = LaunchArgs.ParseBoolean(LaunchArgs.FindParameter(args, "registry-local-machine"));
            StartInBackground = LaunchArgs.ParseBoolean(LaunchArgs.FindParameter(args, "start-in-background"));
            FixMtoCType = LaunchArgs.FindParameter(args, "fix-m-c");
        }

        private async Task HandleAutoRegistrationAsync(IPreferencesService prefs, string? currentClientId)
        {
            // The no-ip-auto-register switch skips network discovery entirely and goes straight to
            // manual registration.
            if (NoIpAutoRegister)
            {
                Console.WriteLine("[DEBUG] Skipping same-network auto-register (no-ip-auto-register=true)");
                CloseSplash();
                ShowRegistrationWindow(prefs);
                return;
            }

            var apiService = _host!.Services.GetRequiredService<IZenbeVoApiService>();
            var hardwareInfo = _host.Services.GetRequiredService<IHardwareInfoService>();
            string machineId = hardwareInfo.GetMachineId();

            List<string> clients;
            // A discovery failure falls back to manual registration rather than ending startup.
            try
            {
                clients = await apiService.GetSameNetworkClientsAsync(currentClientId ?? "", machineId);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[DEBUG] Same-network discovery failed: {ex.Message}");
                CloseSplash();
                ShowRegistrationWindow(prefs);
                return;
            }

            // A null or empty client list is handled like a failed discovery.
            if (clients == null || clients.Count == 0)
            {
                CloseSplash();
                ShowRegistrationWindow(prefs);
                return;
            }

            CloseSplash();
            var window = _host.Services.GetRequiredService<AutoRegistrationWindow>();
            // The cast throws if the window's DataContext is not an AutoRegistrationViewModel.
            // That exception reaches OnStartup's catch and exits with code 1.
            var vm = (AutoRegistrationViewModel)window.DataContext;
            vm.Initialize(clients);
            WindowBoundsManager.Bind(window, prefs);
            // ShowDialog blocks in a nested message loop until the window closes, so Outcome is
            // final when it is read below.
            window.ShowDialog();

            // Registered opens the main window and Manual opens manual registration. Every other
            // outcome exits with code 0.
            switch (vm.Outcome)
            {
                case AutoRegistrationOutcome.Registered:
                    ShowMainWindow();
                    break;
                case AutoRegistrationOutcome.Manual:
                    ShowRegistrationWindow(prefs);
                    break;
                default:
                    ShutdownWithoutConfirmation();
                    break;
            }
        }

        private void ShowRegistrationWindow(IPreferencesService prefs)
        {
            CloseSplash();
            var regWindow = _host!.Services.GetRequiredService<RegistrationWindow>();
            var regVm = _host.Services.GetRequiredService<RegistrationViewModel>();
            WindowBoundsManager.Bind(regWindow, prefs);
            // Because ShutdownMode is explicit, closing the registration window would otherwise
            // leave the process running with no window. This handler ends the app unless a forced
            // shutdown is already underway.
            regWindow.Closed += (_, _) =>
            {
                if (!IsForcedShutdown)
                {
                    ShutdownWithoutConfirmation();
                }
            };
            regWindow.DataContext = regVm;
            regWindow.Show();
            Console.WriteLine("[DEBUG] RegistrationWindow Shown");
        }

        /// <summary>
        /// async void, so only exceptions from InitializeAsync are caught here. Failures after that
        /// await, such as in the scheduler start, are not caught by this method.
        /// </summary>
        private async void ShowMainWindow()
        {
            var mainWindow = _host!.Services.GetRequiredService<MainWindow>();
            // Assigned before initialization, so code that reads Application.MainWindow during
            // InitializeAsync finds this window.
            Current.MainWindow = mainWindow;

            var mainVm = _host.Services.GetRequiredService<MainWindowViewModel>();

            // Wire up bounds manager
            var prefs = _host.Services.GetRequiredService<IPreferencesService>();
            WindowBoundsManager.Bind(mainWindow, prefs);

            var asm = Assembly.GetExecutingAssembly().GetName();
            var ver = asm.Version?.ToString(3) ?? "4.0.6";
            mainVm.WindowTitle = Loc.Get("tt_title", "ZenbeVo") + " " + ver;

            mainWindow.DataContext = mainVm;

            // Initialize ViewModel
            bool success;
            try
            {
                success = await mainVm.InitializeAsync();
            }
            catch (Exception ex)
            {
                // A throw ends startup the same way as a failed initialization below.
                Console.WriteLine("[DEBUG] Main window initialization failed: " + ex);
                success = false;
            }

            // Close splash
            CloseSplash();

            // A failed or throwing initialization exits with code 1, after the splash is closed.
            if (!success)
            {
                ShutdownWithoutConfirmation(1);
            }
            else
            {
                // In background mode the window stays hidden, but the message scheduler still
                // starts with it.
                if (!StartInBackground) mainWindow.Show();

                var messageScheduler = _host.Services.GetRequiredService<IPromotionalMessageScheduler>();
                var globalState = _host.Services.GetRequiredService<IGlobalState>();
                // Passing the lifetime token lets the scheduler's work end when cleanup cancels
                // that token in its first stage.
                await messageScheduler.StartAsync(
                    globalState.MessageSettings,
                    mainWindow,
                    ApplicationLifetimeToken);
            }
        }

        /// <summary>
        /// Safe to call repeatedly: after the first close the field is null and later calls do
        /// nothing.
        /// </summary>
        private void CloseSplash()
        {
            if (_splashWindow != null)
            {
                _splashWindow.Close();
                _splashWindow = null;
            }
        }

        /// <summary>
        /// The stages run strictly in sequence, and each is wrapped by RunCleanupStageAsync, so a
        /// failure is logged and the next stage still runs. The token is cancelled first, then the
        /// background processors are stopped, and only then is the host stopped and disposed.
        /// </summary>
        private async Task CleanupAsync()
        {
            await RunCleanupStageAsync("cancel application lifetime", () => LifetimeCancellation.CancelAsync());
            await RunCleanupStageAsync("stop automatic processing", async () =>
            {
                // GetService tolerates an unregistered service. For a registered singleton not yet
                // created, resolving it here creates it just to stop it.
                var monitor = _host!.Services.GetService<IAutoPushMonitor>();
                if (monitor is not null) await monitor.StopAsync();
            });
            await RunCleanupStageAsync("stop scheduled uploads", async () =>
            {
                var scheduled = _host!.Services.GetService<IScheduledPartsProcessor>();
                if (scheduled is not null) await scheduled.StopAsync();
            });
            await RunCleanupStageAsync("stop messages", async () =>
            {
                var messages = _host!.Services.GetService<IPromotionalMessageScheduler>();
                if (messages is not null) await messages.StopAsync();
            });
            await RunCleanupStageAsync("stop host", () => _host!.StopAsync());
            await RunCleanupStageAsync("dispose host", async () =>
            {
                // Asynchronous disposal is preferred when the host supports it; otherwise the
                // synchronous Dispose is used.
                if (_host is IAsyncDisposable asyncDisposable) await asyncDisposable.DisposeAsync();
                else _host!.Dispose();
            });
        }

        /// <summary>
        /// Catches every exception, logs it with the stage name, and never rethrows, so a caller
        /// awaiting several stages always reaches the next one.
        /// </summary>
        internal static async Task RunCleanupStageAsync(string stage, Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                ApplicationLog.Logger.Error(ex, "Shutdown cleanup failed at {Stage}", stage);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // The shared logger is closed only after base.OnExit has run.
            base.OnExit(e);
            ApplicationLog.Close();
        }

        /// <summary>
        /// DOTNET_ENVIRONMENT takes precedence over ASPNETCORE_ENVIRONMENT. For example, if
        /// DOTNET_ENVIRONMENT is unset and ASPNETCORE_ENVIRONMENT is " Staging ", the result is
        /// "Staging". If both are blank, the result is Production.
        /// </summary>
        private static string ResolveHostingEnvironment() =>
            FirstNonEmpty(
                ReadEnvironment("DOTNET_ENVIRONMENT"),
                ReadEnvironment("ASPNETCORE_ENVIRONMENT")) ?? Environments.Production;

        /// <summary>
        /// Checks the process, then user, then machine scope. Values stored in the user or machine
        /// scope count even when the current process environment does not contain them.
        /// </summary>
        private static string? ReadEnvironment(string name) => FirstNonEmpty(
            Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Process),
            Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User),
            Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine));

        /// <summary>
        /// Returns the first non-whitespace value, trimmed. It returns null when every value is
        /// null or blank, or when no values are passed.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values) if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            return null;
        }
    }
}
