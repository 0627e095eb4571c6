/*
 * Turns an incoming crash notice for an executable into a recorded crash and, unless the user
 * turned such notices off in settings, a request to the view model to show its dialog.
 * HandleIncoming records first and checks the setting second, so counts keep growing while dialogs
 * are suppressed. ShouldShowUI is a separate read-only check that records nothing.
 */
using System;
using Microsoft.Extensions.Logging;
using ApplicationOptimization.Models.Interfaces;
using ApplicationOptimization.ViewModels;

namespace ApplicationOptimization.Models;

public class CrashNotificationCoordinator
{
    private readonly ICrashHistoryManager _history;
    private readonly ApplicationOptimizationViewModel _viewModel;
    private readonly ILogger<CrashNotificationCoordinator> _logger;

    public CrashNotificationCoordinator(ICrashHistoryManager history, ApplicationOptimizationViewModel viewModel, ILogger<CrashNotificationCoordinator> logger)
    {
        // All three dependencies are required; a null one throws here rather than at first use.
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _logger.LogInformation("CrashNotificationCoordinator initialized");
    }

    public bool ShouldShowUI(string executableName)
    {
        if (string.IsNullOrEmpty(executableName)) return false;
        if (Properties.Settings.Default.SuppressIbtCrashNotification) return false;

        // With a non-empty name and no suppression, the view model alone decides.
        return _viewModel.ShouldShowCrashNotification(executableName);
    }

    public void HandleIncoming(string executableName)
    {
        if (string.IsNullOrEmpty(executableName))
        {
            _logger.LogWarning("HandleIncoming called with empty executable name, ignoring");
            return;
        }

        _logger.LogInformation("[Coordinator] Processing crash notification for: {Exe}", executableName);

        try
        {
            _history.RecordCrash(executableName);
            // The count is read back after recording only for the log line; the dialog decision
            // does not use it.
            var count = _history.GetCrashCount(executableName);
            _logger.LogInformation("[Coordinator] Total crashes recorded for {Exe}: {Count}", executableName, count);

            // Check if user has suppressed notifications globally
            if (Properties.Settings.Default.SuppressIbtCrashNotification)
            {
                _logger.LogInformation("[Coordinator] IBT crash notifications are globally suppressed, skipping dialog for {Exe}", executableName);
                return;
            }

            // Delegate to ViewModel
            _logger.LogInformation("[Coordinator] Forwarding to ViewModel to show dialog for {Exe}", executableName);
            _viewModel.HandleIbtCrashNotification(executableName);
        }
        catch (Exception ex)
        {
            // Exceptions from the history or the view model stop here, so the sender of the notice
            // never sees a failure.
            _logger.LogError(ex, "[Coordinator] Failed to handle crash notification for {Exe}", executableName);
        }
    }
}
