/*
 * Keeps the dashboard view model refreshed: once when the page loads, then every five seconds
 * while it stays loaded, and on each refresh click. Overlapping refreshes are skipped, and any
 * refresh or connect error is shown in the broker text.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Optimizador.App.ViewModels;

namespace Optimizador.App.Views;

public sealed partial class DashboardPage : Page
{
    /// <summary>
    /// Set while a refresh is awaited, so ticks or clicks arriving meanwhile are dropped, not
    /// queued.
    /// </summary>
    private bool _refreshing;

    public DashboardPage()
    {
        InitializeComponent();
        _timer.Tick += OnTimerTick;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public DashboardViewModel ViewModel { get; } = new();

    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(5),
    };

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
        // Starting only after the first refresh means the first tick comes five seconds after it
        // ends.
        _timer.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
    }

    private async void OnTimerTick(object? sender, object e)
    {
        await RefreshAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await RefreshAsync();
    }

    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        // Disabled during the attempt so repeated clicks cannot start overlapping connects.
        ConnectButton.IsEnabled = false;
        try
        {
            await ViewModel.ConnectAsync();
        }
        catch (Exception ex)
        {
            // A failed attempt is shown in the broker status line instead of escaping the async
            // void handler.
            ViewModel.BrokerText = ex.Message;
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }

    private async Task RefreshAsync()
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            await ViewModel.RefreshAsync();
        }
        catch (Exception ex)
        {
            ViewModel.BrokerText = ex.Message;
        }
        finally
        {
            // Cleared in finally so one failed refresh does not block all later ones.
            _refreshing = false;
        }
    }
}
