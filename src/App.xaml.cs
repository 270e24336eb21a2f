/*
 * Hooks the dispatcher's unhandled-exception event at startup, so errors on the UI thread show a
 * message box instead of ending the process.
 */
using System;
using System.Windows;

namespace ImageResolver;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandledException;
    }

    // Surface unexpected errors instead of silently dying.
    void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show("An unexpected error occurred:\n\n" + e.Exception.Message,
                        "Image Resolver", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled is what keeps the application running after the box is
        // dismissed.
        e.Handled = true;
    }
}
