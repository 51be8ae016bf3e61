/*
 * Code-behind for a page that generates a report through its view model and then saves it.
 * Failures are not rethrown; their messages go to the view model's status text instead. SetBusy
 * locks the generate button and shows the ring for the whole await, and the save button is enabled
 * only after a generation succeeds.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Optimizador.App.ViewModels;
using System;
using System.Threading.Tasks;

namespace Optimizador.App.Views;

public sealed partial class ReportPage : Page
{
    public ReportViewModel ViewModel { get; } = new();

    public ReportPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The catch keeps a GenerateAsync failure from escaping this async void handler, and finally
    /// restores the controls after success or failure.
    /// </summary>
    private async void OnGenerateClick(object sender, RoutedEventArgs e)
    {
        SetBusy(busy: true);
        try
        {
            await ViewModel.GenerateAsync();
            SaveButton.IsEnabled = true;
        }
        catch (Exception error)
        {
            ViewModel.StatusText = $"No se pudo generar el reporte: {error.Message}";
        }
        finally
        {
            SetBusy(busy: false);
        }
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // The button is off while Save runs and comes back on in finally, whether Save returned a
        // path, returned null or threw.
        SaveButton.IsEnabled = false;
        try
        {
            // Save runs on the UI thread because it sets bound properties, and a null path means
            // there is no generated report yet.
            var path = ViewModel.Save();
            if (path is null)
                ViewModel.StatusText = "Genera el reporte antes de guardarlo.";
        }
        catch (Exception error)
        {
            ViewModel.StatusText = $"No se pudo guardar el reporte: {error.Message}";
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private void SetBusy(bool busy)
    {
        GenerateButton.IsEnabled = !busy;
        BusyRing.IsActive = busy;
        // Collapsed rather than merely inactive, so the hidden ring takes no layout space.
        BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }
}
