/*
 * Maps a binding value to XAML visibility and back: only a boxed true shows the element, and
 * anything else, including null, collapses it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Optimizador.App.Converters;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is Visibility visibility && visibility == Visibility.Visible;
}
