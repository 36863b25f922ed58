using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Jalvivex.Workflows.UI.Host.Updates;

/// <summary>
/// Checks for updates now and every few hours, and drives the window's notifications: an available
/// update offers its download, a downloaded one offers a restart, which hands it to the updater.
/// </summary>
public sealed class UpdateCoordinator(UpdateService updateService, Dispatcher dispatcher)
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Background, dispatcher) { Interval = CheckInterval };
    private string? _offeredVersion;

    public ObservableCollection<UpdateNotification> Notifications { get; } = [];

    public void StartPeriodicChecks()
    {
        if (updateService.IsConfigured is false)
        {
            return;
        }

        _timer.Tick += async (_, _) => await CheckAsync();
        _timer.Start();
        _ = CheckAsync();
    }

    /// <summary>Runs the notification's action and removes the notification.</summary>
    public void Invoke(UpdateNotification notification)
    {
        Dismiss(notification);
        notification.Action?.Invoke();
    }

    public void Dismiss(UpdateNotification notification) => Notifications.Remove(notification);

    private async Task CheckAsync()
    {
        try
        {
            UpdateManifest? manifest = await updateService.CheckAsync();
            // A version already offered is not offered again on every check.
            if (manifest is null || manifest.Version == _offeredVersion)
            {
                return;
            }

            _offeredVersion = manifest.Version;
            Show(new UpdateNotification("Update available", $"Version {manifest.Version} is available (running {AppVersion.Version}).",
                UpdateNotificationKind.Info, TimeSpan.FromMinutes(10), "Download", () => _ = DownloadAsync(manifest)));
        }
        catch (Exception ex)
        {
            Show(new UpdateNotification("Update check failed", ex.Message, UpdateNotificationKind.Warning, TimeSpan.FromSeconds(15)));
        }
    }

    private async Task DownloadAsync(UpdateManifest manifest)
    {
        try
        {
            Show(new UpdateNotification("Downloading update", $"Version {manifest.Version} is being downloaded.", UpdateNotificationKind.Info, TimeSpan.FromSeconds(10)));
            await updateService.DownloadAsync(manifest);
            Show(new UpdateNotification("Update ready", $"Version {manifest.Version} is installed on the next start.",
                UpdateNotificationKind.Success, TimeSpan.FromMinutes(30), "Restart now", Restart));
        }
        catch (Exception ex)
        {
            _offeredVersion = null;
            Show(new UpdateNotification("Update failed", ex.Message, UpdateNotificationKind.Error, TimeSpan.FromSeconds(30)));
        }
    }

    /// <summary>A new instance applies the pending update at its start, after this one has exited.</summary>
    private static void Restart()
    {
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        Application.Current.Shutdown();
    }

    private void Show(UpdateNotification notification)
    {
        dispatcher.Invoke(() => Notifications.Add(notification));
        DispatcherTimer expiry = new(DispatcherPriority.Background, dispatcher) { Interval = notification.Expiration };
        expiry.Tick += (_, _) =>
        {
            expiry.Stop();
            Dismiss(notification);
        };
        expiry.Start();
    }
}
