using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows;
using ApplicationOptimization.Models;
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.Properties;
using ApplicationOptimization.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;

namespace ApplicationOptimization;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private ServiceProvider? _serviceProvider;

    /// <returns>The <see cref="ServiceProvider"/> for this application</returns>
    public static ServiceProvider? ServiceProvider { get; private set; }

    /// <summary>
    /// Once the app begins to initialize, this is called.  It is used to initialize dependency
    /// injection services, mutexes, other application-wide settings, and start it up.
    /// </summary>
    /// <param name="e">Represents the arguments that are passed to the Startup complete event.</param>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Stamps added after DumpToLog are not written.
        var timeStamps = new TimeStampCollector("App Startup");
        timeStamps.AddTimestamp("Method Start");

        base.OnStartup(e);
        var appSplash = new Views.Modals.SplashScreen();
        appSplash.Show();
        try
        {
            // Failures are swallowed so startup continues.
            InterProcessMessaging.EnsureIpcSecret();
        }
        catch
        {
            // best effort
        }

        bool stub = false;
        string stubFile = string.Empty;

        string? crashDetected = null;
        LogLevel level = LogLevel.Information;

        // First check for command-line arguments
        var arguments = e.Args;

        // If no command-line arguments, check registry
        if (arguments.Length == 0 && CheckRegistryCommandLineOverride(out string[] regArgs))
        {
            // Registry arguments are used only when the command line is empty.
            arguments = regArgs;
        }

        for (var i = 0; i < arguments.Length; i++)
        {
            if (arguments[i] == "-l" || arguments[i] == "-loglevel")
            {
                // A level value starting with "-" is not consumed, so the next option is still
                // parsed. Any other value is consumed even when TryParse fails, which leaves
                // Information. TryParse is case-sensitive and also accepts numbers, so "Debug" or
                // "1" works but "debug" does not.
                if (i + 1 < arguments.Length && !arguments[i + 1].StartsWith("-"))
                {
                    if (Enum.TryParse(arguments[i + 1], out LogLevel tempLevel))
                    {
                        level = tempLevel;
                    }

                    ++i;
                }
            }

            // Stub mode replaces the provider with settings read from a file. A following value
            // that does not start with "-" is the stub file and is consumed.
            if (arguments[i] == "-s" || arguments[i] == "-stub")
            {
                stub = true;
                if (i + 1 < arguments.Length && !arguments[i + 1].StartsWith("-"))
                {
                    stubFile = arguments[i + 1];
                    ++i;
                }
            }

            // Either crash branch takes the value that comes before its flag. For example,
            // "game.exe --crash-detected" gives crashDetected "game.exe". A value beginning with
            // "-" is never taken.
            if (arguments[i] == "--crash-detected")
            {
                // The argument follows the option
                if (i > 0 && !arguments[i - 1].StartsWith("-"))
                {
                    crashDetected = arguments[i - 1];
                }
            }
            else if (!arguments[i].StartsWith("-"))
            {
                // Check if this is the crash field and the next argument is --crash-detected
                if (i + 1 < arguments.Length && arguments[i + 1] == "--crash-detected")
                {
                    crashDetected = arguments[i];
                    ++i; // Skip the next argument since we've processed it
                }
            }
        }

        timeStamps.AddTimestamp("Finished Command Line Parsing");
        timeStamps.AddTimestamp("Start Mutex");
        // Open a mutex that covers for the possibility that:
        // 1. This process may be started by this app's install prior to it closing.
        // 2. The user may be trying to stub this app via the command line while an existing
        //    session exists.
        // In either case, closing this instance startup is desired.
        if (!AppMutex.TakeMutex(AppMutex.RUN_MUTEX))
        {
            AppMutex.ReleaseMutex(AppMutex.RUN_MUTEX);

            // If a crash was detected, send the notification to the existing instance
            if (!string.IsNullOrEmpty(crashDetected))
            {
                appSplash.CloseSplash();

                // Send crash notification to the existing instance
                InterProcessMessaging.SendCrashNotificationToExistingInstance(crashDetected);

                // Exit this instance to let the existing one handle the UI
                Shutdown();
                return;
            }

            // Normal multiple instance handling for non-crash scenarios
            if (AppMutex.TakeMutex(AppMutex.ALREADY_RUNNING_MUTEX))
            {
                MessageBox.Show(ApplicationOptimization.Properties.Resources.AlreadyRunningMessage, ApplicationOptimization.Properties.Resources.ErrorTitle);
                AppMutex.BringExistingProcessToFront();
            }

            AppMutex.ReleaseMutex(AppMutex.ALREADY_RUNNING_MUTEX);
            Shutdown();
            return;
        }

        timeStamps.AddTimestamp("Finished Mutex");
        Logger? serilogger = ConfigureSerilog(level);
        if (serilogger == null)
        {
            // A linked profile or log directory could not be replaced, and Shutdown was asked for.
            return;
        }

        timeStamps.AddTimestamp("Finished Serilog Configuration");
        // build other dependency injection services
        var services = new ServiceCollection();
        services.AddLogging(builder =>
        {
            // With dispose: false, disposing the service provider does not dispose the Serilog
            // logger.
            _ = builder.AddSerilog(logger: serilogger, dispose: false);
            // Two filters apply: this one and the Serilog minimum from ConfigureSerilog. A message
            // is written only if it passes both.
            _ = builder.SetMinimumLevel(level);
        });
        timeStamps.AddTimestamp("Finished AddLogging");
        _ = services.AddSingleton<UnhandledExceptionHandler>();

        timeStamps.AddTimestamp("Creating DataModel");
        _ = services.AddSingleton<IUpdateableDataModel, DataModel>();
        // Forwards to the same singleton, so both interfaces share one DataModel. Registering
        // DataModel twice would create two instances with separate state.
        _ = services.AddSingleton<IDataModel>(x => x.GetRequiredService<IUpdateableDataModel>());

        // Registers the splash already shown, so ProviderWrapper receives this same window.
        _ = services.AddSingleton(appSplash);

        timeStamps.AddTimestamp("Creating ProviderWrapper");
        if (stub)
        {
            _ = services.AddSingleton(x =>
            {
                return new StubSettings(stubFile);
            });
            _ = services.AddSingleton<IProviderWrapper, StubProviderWrapper>();
            _ = services.AddSingleton<ISystemInformation, StubSystemInformation>();
            _ = services.AddSingleton<ITraceAgentConsentService, StubTraceAgentConsentService>();
        }
        else
        {
            _ = services.AddSingleton<IProviderWrapper>(provider => new ProviderWrapper(provider.GetRequiredService<ILogger<ProviderWrapper>>(), provider.GetRequiredService<IUpdateableDataModel>(), provider.GetRequiredService<ISystemInformation>(), provider.GetRequiredService<Views.Modals.SplashScreen>()));
            _ = services.AddSingleton<ISystemInformation, SystemInformation>();
            _ = services.AddSingleton<ITraceAgentConsentService, TraceAgentConsentService>();
        }

        timeStamps.AddTimestamp("Creating other services");
        _ = services.AddSingleton<IUserActionModel, UserActionModel>();
        _ = services.AddSingleton<IUserMessagingModel, UserMessagingModel>();
        _ = services.AddSingleton<IUserSettingsService, SettingsUserService>();
        _ = services.AddSingleton<ICrashHistoryManager, CrashHistoryManager>();
        _ = services.AddSingleton<CrashNotificationCoordinator>();

        timeStamps.AddTimestamp("Creating View Models");
        _ = services.AddSingleton<MainWindowViewModel>();
        _ = services.AddSingleton<ApplicationOptimizationViewModel>();
        _ = services.AddSingleton<LicenseAgreementViewModel>();
        _ = services.AddSingleton<TraceAgentConsentViewModel>();
        _ = services.AddSingleton<OptionsViewModel>();

        timeStamps.AddTimestamp("Creating Views");
        _ = services.AddSingleton(x => new MainWindow(x.GetRequiredService<ILogger<MainWindow>>()));
        _ = services.AddSingleton<Views.Modals.LicenseAgreement>();
        timeStamps.AddTimestamp("Creating serviceProvider");
        _serviceProvider = services.BuildServiceProvider();
        ServiceProvider = _serviceProvider;

        _serviceProvider.GetService<ILogger<App>>()?.LogInformation("Application started with logging level {Level}.", level.ToString());
        // dependency resolver for ViewModels used by XAML
        timeStamps.AddTimestamp("Init Theme");
        InjectionSource.Resolver = type => _serviceProvider.GetService(type);
        // add global exception handling
        AppDomain.CurrentDomain.UnhandledException += _serviceProvider.GetService<UnhandledExceptionHandler>().UnhandledException;
        // startup the main UI including the view model
        timeStamps.AddTimestamp("Create main window");
        // Resolving MainWindow creates it here, and the IPC handler below needs the instance. If
        // the window or the coordinator is missing, no handler is attached and notices from other
        // instances are not handled.
        Current.MainWindow = _serviceProvider.GetService<MainWindow>();
        var mainWindow = Current.MainWindow as MainWindow;

        // Wire IPC notifications only after the main window exists and CrashNotificationCoordinator is registered/created.
        var coordinator = _serviceProvider.GetService<CrashNotificationCoordinator>();
        if (mainWindow != null && coordinator != null)
        {
            mainWindow.IbtCrashNotificationReceived += executableName =>
            {
                _serviceProvider.GetService<ILogger<App>>()?.LogInformation("Received IBT crash notification via IPC for: {ExecutableName}", executableName);

                // Decided before HandleIncoming so the window is raised ahead of any crash UI it
                // opens.
                bool shouldShowUI = coordinator.ShouldShowUI(executableName);

                // Bring window to front ONLY when there will be a user-facing crash UI.
                if (shouldShowUI)
                {
                    if (mainWindow.WindowState == WindowState.Minimized)
                    {
                        mainWindow.WindowState = WindowState.Normal;
                    }
                    mainWindow.Activate();
                    // Setting Topmost and clearing it again lifts the window above others without
                    // leaving it pinned on top.
                    mainWindow.Topmost = true;
                    mainWindow.Topmost = false;
                    mainWindow.Focus();
                }

                // canonical dedupe/UI path
                coordinator.HandleIncoming(executableName);

                if (!shouldShowUI)
                {
                    _serviceProvider.GetService<ILogger<App>>()?.LogInformation("Not activating window (no UI shown for: {ExecutableName})", executableName);
                }
            };
        }

        timeStamps.AddTimestamp("Show License Agreement");
        //Log timestamps collected in function
        timeStamps.DumpToLog(_serviceProvider.GetService<ILogger<App>>());

        // Closed before the licence prompt, which can block while waiting for the user.
        appSplash.CloseSplash();
        // Only Cancel ends startup, and in that case the main window is never shown.
        if (_serviceProvider.GetService<IUserMessagingModel>().VerifyUserLicenseAcceptance() == UserChoice.Cancel)
        {
            _serviceProvider.GetService<ILogger<App>>()?.LogInformation("User canceled license agreement acceptance.");
            Shutdown();
            return;
        }

        _serviceProvider.GetService<ILogger<App>>()?.LogInformation("Finished license agreement");

        var providerWrapper = _serviceProvider.GetService<IProviderWrapper>();

        // Skip telemetry consent if IPF is unavailable to prevent UI freeze
        if (!providerWrapper.FailedToConnectToIpf)
        {
            _ = _serviceProvider.GetService<IUserMessagingModel>().HandleTraceAgentConsent();
            _serviceProvider.GetService<ILogger<App>>()?.LogInformation("Finished Trace Agent consent handling");
        }
        else
        {
            _serviceProvider.GetService<ILogger<App>>()?.LogInformation("Skipping telemetry consent dialogs - IPF not connected");
        }

        // show main UI
        Current.MainWindow.Show();
        _serviceProvider.GetService<ApplicationOptimizationViewModel>().ShowUpdateAvailableIfNecessary();

        // Register CloudVersion event only after UI is shown and user consent handled
        if (!providerWrapper.FailedToConnectToIpf)
        {
            providerWrapper.RegisterCloudVersionEvent();
        }

        // Handle crash detection after UI is initialized (fallback for abnormal termination scenarios)
        if (!string.IsNullOrEmpty(crashDetected))
        {
            // A crash passed on this copy's own command line goes through the same coordinator as
            // IPC notices, after the UI is up.
            _serviceProvider.GetService<ILogger<App>>()?.LogInformation("Processing IBT crash notification for: {CrashDetected}", crashDetected);
            _serviceProvider.GetService<CrashNotificationCoordinator>().HandleIncoming(crashDetected);
        }
    }

    /// <summary>
    /// base.OnExit raises the Exit event, so Application_Exit disposes the wrapper again
    /// afterwards, and the container also disposes it as a singleton. The wrapper's Dispose must
    /// tolerate repeated calls.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Null when startup ended at the single-instance check, since that path returns before
            // the container is built.
            if (this._serviceProvider != null)
            {
                var providerWrapper = this._serviceProvider.GetService<IProviderWrapper>();
                if (providerWrapper is IDisposable disposableProviderWrapper)
                {
                    disposableProviderWrapper.Dispose();
                }
            }
        }
        catch (Exception)
        {
            // Cleanup errors shouldn't prevent other services from cleaning up or exiting
        }

        base.OnExit(e);
    }

    private bool CheckRegistryCommandLineOverride(out string[] regArgs)
    {
        // Stays empty when the key or the "Args" value is missing. The method then returns false
        // and the caller keeps the empty command line.
        regArgs = new string[0];
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ExampleVendor\ApplicationOptimization");
        if (key is not null)
        {
            // Split on single spaces with no quoting, so a value containing spaces is broken up.
            // Runs of spaces give empty parts that are dropped, so "-l  Debug" becomes "-l" and
            // "Debug".
            object tmp = key.GetValue("Args");
            if (tmp is not null)
            {
                // clean-up the arguments passed in the registry
                regArgs = tmp.ToString().Split(' ')
                       .Select(x => x.Trim())
                       .Where(x => x.Length > 0)
                       .ToArray();
            }
        }

        return regArgs.Length != 0;
    }

    /// <summary>
    /// Configures the application to use Serilog for logging
    /// </summary>
    /// <param name="level">The target logging level</param>
    /// <returns>The serilog logger, or null when a linked directory could not be replaced</returns>
    private static Logger? ConfigureSerilog(LogLevel level)
    {
        // Remove the symlink if it exists
        string profileDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExampleVendor");
        // The parent is checked before the log directory inside it. A linked directory is replaced
        // by a real empty one before the log file is opened, so logs are not written through the
        // link.
        if (!RemoveSymlink(profileDirectory))
        {
            return null;
        }

        // Remove the symlink in logdirectory (if it exists)
        string logDirectory = System.IO.Path.Combine(profileDirectory, "ApplicationOptimization");
        if (!RemoveSymlink(logDirectory))
        {
            return null;
        }

        // Configure Serilog
        string path = Path.Combine(logDirectory, "gui.log");
        var loggerConfig = new LoggerConfiguration()
            .WriteTo.File(
            path: path,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: 80L * 1024 * 1024, // 80 MB
            rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 7
        );

        // Set the minimum level based on the provided LogLevel
        switch (level)
        {
            // LogLevel.None or an out-of-range number matches no case, so Serilog keeps its
            // default Information level. SetMinimumLevel in OnStartup still filters with the given
            // level.
            case LogLevel.Debug:
                {
                    loggerConfig.MinimumLevel.Debug();
                    break;
                }

            case LogLevel.Information:
                {
                    loggerConfig.MinimumLevel.Information();
                    break;
                }

            case LogLevel.Error:
                {
                    loggerConfig.MinimumLevel.Error();
                    break;
                }

            case LogLevel.Warning:
                {
                    loggerConfig.MinimumLevel.Warning();
                    break;
                }

            case LogLevel.Trace:
                {
                    loggerConfig.MinimumLevel.Verbose();
                    break;
                }

            case LogLevel.Critical:
                {
                    loggerConfig.MinimumLevel.Fatal();
                    break;
                }
        }

        return loggerConfig.CreateLogger();
    }

    /// <summary>
    /// Deletes a symlink if the directory exists and is indeed a symlink
    /// </summary>
    /// <param name="logDirectory">The directory to test</param>
    /// <returns>False when the link could not be replaced; the application is then shut down</returns>
    private static bool RemoveSymlink(string logDirectory)
    {
        // Remove symlink if it exists
        if (IsDirectorySymlink(logDirectory))
        {
            try
            {
                // A non-recursive delete removes the link itself and leaves the target's contents.
                Directory.Delete(logDirectory);
                _ = Directory.CreateDirectory(logDirectory);
            }
            catch
            {
                MessageBox.Show(string.Format(ApplicationOptimization.Properties.Resources.CouldNotStartMessage, logDirectory));
                Current.Shutdown();
                return false;
            }
        }

        return true;
    }

    private void Application_Exit(object sender, ExitEventArgs e)
    {
        // Dispose of the Central Manager when the application exits
        try
        {
            // Access and dispose the ProviderWrapper if it exists in the ServiceProvider
            if (this._serviceProvider != null)
            {
                // Get the IProviderWrapper instance from the DI container
                var providerWrapper = this._serviceProvider.GetService<IProviderWrapper>();
                if (providerWrapper is IDisposable disposableProviderWrapper)
                {
                    disposableProviderWrapper.Dispose();
                }

                // Dispose of the other services, if they implement IDisposable
                this._serviceProvider.Dispose();
            }
        }
        catch (Exception)
        {
            // Cleanup errors shouldn't prevent other services from cleaning up or exiting
        }

        try
        {
            AppMutex.ReleaseAllMutexes();
        }
        catch
        {
            // best effort cleanup
        }
    }

    private static bool IsDirectorySymlink(string path)
    {
        if (Directory.Exists(path))
        {
            var dirInfo = new DirectoryInfo(path);
            // ReparsePoint is also set on junctions and other reparse directories, so all of them
            // count as links here.
            if ((dirInfo.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint)
            {
                return true; // The directory is a symlink
            }
        }

        return false; // Not a symlink or doesn't exist
    }
}
