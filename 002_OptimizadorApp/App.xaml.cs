/*
 * Creates and shows the main window on launch and, once that window closes, asynchronously
 * disposes the shared broker held by AppServices.
 */
namespace Optimizador.App
{
    public partial class App : global::Microsoft.UI.Xaml.Application
    {
        private global::Microsoft.UI.Xaml.Window _window;

        public App()
        {
            InitializeComponent();
        }

        protected override void OnLaunched(global::Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            _window = new MainWindow();
            _window.Closed += OnWindowClosed;
            _window.Activate();
        }

        /// <summary>
        /// Closed handlers must return void, so the broker disposal is awaited inside an async void
        /// method.
        /// </summary>
        private async void OnWindowClosed(object sender, global::Microsoft.UI.Xaml.WindowEventArgs args)
        {
            await global::Optimizador.App.Services.AppServices.Broker.DisposeAsync();
        }
    }
}
