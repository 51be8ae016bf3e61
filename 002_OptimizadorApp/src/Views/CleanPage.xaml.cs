/*
 * Lets the user scan and clean disk categories through a CleanViewModel the page owns. The age
 * combo and ViewModel.MinAgeDays are kept in step by two inverse mappings. Cleaning collects the
 * checked category ids, asks for confirmation, then calls CleanAsync, rescans and reports the
 * result. SetBusy brackets both async handlers, and their exceptions end up in
 * ViewModel.ErrorText.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Optimizador.App.Services;
using Optimizador.App.ViewModels;

namespace Optimizador.App.Views;

/// <summary>Página de limpieza con categorías y edad mínima.</summary>
public sealed partial class CleanPage : Page
{
    public CleanViewModel ViewModel { get; } = new();

    public CleanPage()
    {
        InitializeComponent();
        // Maps days to combo index. Any value other than 0, 1 or 30 (for example 7) selects index
        // 2.
        AgeCombo.SelectedIndex = ViewModel.MinAgeDays switch
        {
            0 => 0,
            1 => 1,
            30 => 3,
            _ => 2,
        };
    }

    private void OnAgeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early if the named control is not yet assigned, as can happen while the page is
        // being built.
        if (AgeCombo == null) return;
        // Maps index to days. Index 0 and any unexpected index, such as -1 with nothing selected,
        // give 0, meaning no age filter.
        ViewModel.MinAgeDays = AgeCombo.SelectedIndex switch
        {
            1 => 1,
            2 => 7,
            3 => 30,
            _ => 0,
        };
    }

    private async void OnScanClick(object sender, RoutedEventArgs e)
    {
        SetBusy(true);
        try
        {
            await ViewModel.ScanAsync();
        }
        catch (Exception ex)
        {
            ViewModel.ErrorText = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void OnCleanClick(object sender, RoutedEventArgs e)
    {
        // With no category checked, the method stops here, before any dialog is shown.
        var selected = ViewModel.Categories.Where(c => c.IsSelected).Select(c => c.Id).ToList();
        if (selected.Count == 0)
        {
            ViewModel.ErrorText = "Selecciona al menos una categoría.";
            return;
        }

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Confirmar limpieza",
            Content = ViewModel.MinAgeDays > 0
                ? $"Se eliminará el contenido de {selected.Count} categorías ({ViewModel.SelectedText}), solo archivos con más de {ViewModel.MinAgeDays} días. Esta acción no se puede deshacer."
                : $"Se eliminará el contenido de {selected.Count} categorías ({ViewModel.SelectedText}). Esta acción no se puede deshacer.",
            PrimaryButtonText = "Limpiar",
            CloseButtonText = "Cancelar",
            DefaultButton = ContentDialogButton.Close,
        };
        // Only the "Limpiar" button continues. Close is the default button, so Enter cancels.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        SetBusy(true);
        try
        {
            var result = await ViewModel.CleanAsync(selected, RestoreCheck.IsChecked == true, ViewModel.MinAgeDays);
            // A null result returns without a status message, and the finally block still clears
            // the busy state.
            if (result is null) return;
            var freed = Format.Bytes(result.FreedBytes);
            var files = result.DeletedFiles;
            await ViewModel.ScanAsync(); // re-escanear para mostrar la situación tras la limpieza.
            ViewModel.StatusText = $"Limpieza completada: {freed} liberados ({files:N0} archivos).";
            // At most three errors are shown, joined with a middle dot.
            if (result.Errors.Count > 0) ViewModel.ErrorText = string.Join(" · ", result.Errors.Take(3));
        }
        catch (Exception ex)
        {
            ViewModel.ErrorText = ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        ScanButton.IsEnabled = !busy;
        CleanButton.IsEnabled = !busy;
        BusyRing.IsActive = busy;
        BusyRing.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }
}
