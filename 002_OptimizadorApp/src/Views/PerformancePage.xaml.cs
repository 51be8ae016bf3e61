using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Optimizador.App.ViewModels;

namespace Optimizador.App.Views;

/// <summary>Página de rendimiento: acciones de mantenimiento con su progreso y su salida.</summary>
public sealed partial class PerformancePage : Page
{
    public MaintenanceViewModel ViewModel { get; } = new();

    public PerformancePage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadAsync();
    }

    /// <summary>
    /// Each row's button carries its action id in Tag. RunAsync turns every failure into ErrorText,
    /// so nothing escapes this async void handler.
    /// </summary>
    private async void OnRunClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && ViewModel.Find((string)button.Tag) is { } action)
        {
            await ViewModel.RunAsync(action);
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        ViewModel.Cancel();
    }
}
