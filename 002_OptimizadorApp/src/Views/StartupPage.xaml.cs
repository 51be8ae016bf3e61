/*
 * Lists startup entries through StartupViewModel. They are reloaded when the page loads or Refresh
 * is clicked, with a busy ring shown meanwhile. Flipping a toggle sends the change to the view
 * model, and the switch is set back when that fails.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Optimizador.App.ViewModels;

namespace Optimizador.App.Views;

public sealed partial class StartupPage : Page
{
    public StartupViewModel ViewModel { get; } = new();

    public StartupPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await ReloadAsync();
    }

    private async void OnToggled(object sender, RoutedEventArgs e)
    {
        // Comparing IsOn with the model skips events where the switch already matches it, such as
        // the Toggled event raised when the switch is set back below.
        if (sender is ToggleSwitch toggle && toggle.DataContext is StartupItemViewModel item && toggle.IsOn != item.Model.Enabled)
        {
            // This blocks a second flip until the first change completes.
            toggle.IsEnabled = false;
            try
            {
                var (ok, _) = await ViewModel.SetEnabledAsync(item, toggle.IsOn);
                if (!ok)
                {
                    // Revierte el switch visual al estado real.
                    toggle.IsOn = item.Model.Enabled;
                }
            }
            finally
            {
                toggle.IsEnabled = true;
            }
        }
    }

    private async Task ReloadAsync()
    {
        RefreshButton.IsEnabled = false;
        BusyRing.IsActive = true;
        BusyRing.Visibility = Visibility.Visible;
        try
        {
            await ViewModel.LoadAsync();
        }
        catch (Exception error)
        {
            // A load failure becomes status text rather than escaping to the async void handlers
            // that call this method.
            ViewModel.StatusText = "No se pudo leer el inicio: " + error.Message;
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            BusyRing.IsActive = false;
            BusyRing.Visibility = Visibility.Collapsed;
        }
    }
}
