using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Optimizador.App.ViewModels;

namespace Optimizador.App.Views;

/// <summary>Página de ajustes: tema, edad mínima por defecto, servicio elevado y rutas de datos.</summary>
public sealed partial class SettingsPage : Page
{
    public SettingsViewModel ViewModel { get; } = new();

    public SettingsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>Reads the broker state again each time the page shows.</summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ViewModel.RefreshBroker();
    }

    /// <summary>
    /// Disabled during the attempt so repeated clicks cannot start parallel connects;
    /// ConnectBrokerAsync shows its own failures.
    /// </summary>
    private async void OnConnectClick(object sender, RoutedEventArgs e)
    {
        ConnectButton.IsEnabled = false;
        try
        {
            await ViewModel.ConnectBrokerAsync();
        }
        finally
        {
            ConnectButton.IsEnabled = true;
        }
    }
}
