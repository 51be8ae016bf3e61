/*
 * Builds the main window and routes its navigation pane to pages shown in ContentFrame. The
 * constructor loads the icon if present, applies the saved theme, fixes the size and opens the
 * dashboard. ApplyTheme runs once there and again on every AppSettings.Changed event. Each invoked
 * item's Tag string is mapped to a page type.
 */
namespace Optimizador.App
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {
        public MainWindow()
        {
            InitializeComponent();
            var iconPath = global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, "Assets", "app.ico");
            // Missing Assets/app.ico just skips SetIcon, so the window still opens.
            if (global::System.IO.File.Exists(iconPath))
            {
                this.AppWindow.SetIcon(iconPath);
            }
            // Applied before subscribing so the saved theme holds from the start, not only after a
            // change.
            ApplyTheme();
            global::Optimizador.App.Services.AppSettings.Changed += ApplyTheme;

            this.AppWindow.Resize(new global::Windows.Graphics.SizeInt32(1240, 840));

            // Marks the first menu item selected to match the dashboard loaded next; an empty
            // MenuItems would throw here.
            Nav.SelectedItem = Nav.MenuItems[0];
            ContentFrame.Navigate(typeof(global::Optimizador.App.Views.DashboardPage));
        }

        /// <summary>
        /// Aplica el tema guardado al arrancar y al cambiar desde Ajustes.
        /// </summary>
        private void ApplyTheme()
        {
            // The theme only takes effect when the root content is a FrameworkElement; otherwise
            // nothing changes.
            if (this.Content is global::Microsoft.UI.Xaml.FrameworkElement element)
            {
                // Any other value, including null, falls back to the system default theme.
                element.RequestedTheme = global::Optimizador.App.Services.AppSettings.Current.Theme switch
                {
                    "light" => global::Microsoft.UI.Xaml.ElementTheme.Light,
                    "dark" => global::Microsoft.UI.Xaml.ElementTheme.Dark,
                    _ => global::Microsoft.UI.Xaml.ElementTheme.Default
                };
            }
        }

        private void OnNavItemInvoked(
            global::Microsoft.UI.Xaml.Controls.NavigationView sender,
            global::Microsoft.UI.Xaml.Controls.NavigationViewItemInvokedEventArgs args)
        {
            // El Tag viaja en el ítem accionado: depende del control y
            // funciona igual con clic (SelectedItem) o teclado (InvokedItemContainer).
            var tag = (args.InvokedItemContainer as global::Microsoft.UI.Xaml.FrameworkElement)?.Tag as string;
            global::System.Type? target = tag switch
            {
                "dashboard" => typeof(global::Optimizador.App.Views.DashboardPage),
                "clean" => typeof(global::Optimizador.App.Views.CleanPage),
                "performance" => typeof(global::Optimizador.App.Views.PerformancePage),
                "startup" => typeof(global::Optimizador.App.Views.StartupPage),
                "report" => typeof(global::Optimizador.App.Views.ReportPage),
                "history" => typeof(global::Optimizador.App.Views.HistoryPage),
                "settings" => typeof(global::Optimizador.App.Views.SettingsPage),
                _ => null
            };

            // Unknown or missing tags give null and are ignored; invoking the current page again
            // adds no duplicate navigation.
            if (target is not null && ContentFrame.CurrentSourcePageType != target)
            {
                ContentFrame.Navigate(target);
            }
        }
    }
}
