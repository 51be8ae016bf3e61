/*
 * Loads the history view model when the page appears and on each refresh click, showing a busy
 * ring and disabling refresh until the load ends.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Optimizador.App.ViewModels;

namespace Optimizador.App.Views;

public sealed partial class HistoryPage : Page
{
    public HistoryViewModel ViewModel { get; } = new();

    public HistoryPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Disabling refresh first stops a second click from starting an overlapping load.
        RefreshButton.IsEnabled = false;
        BusyRing.IsActive = true;
        BusyRing.Visibility = Visibility.Visible;

        try
        {
            await ViewModel.LoadAsync();
        }
        catch (System.Exception ex)
        {
            // A failed load leaves its message in the status text instead of propagating out of
            // the async void handlers.
            ViewModel.StatusText = "No se pudo leer el historial: " + ex.Message;
        }
        finally
        {
            // Runs whether the load succeeded or threw, so the page never stays locked.
            RefreshButton.IsEnabled = true;
            BusyRing.IsActive = false;
            BusyRing.Visibility = Visibility.Collapsed;
        }
    }
}
