/*
 * Picks the start window from the command line: exactly "--viewport" followed by a 32-hex-digit
 * GUID opens a browser window for that launch, and any other arguments open the main window.
 */
using System;
using System.Windows;

namespace Renromex.ViewPort
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (e.Args is [ "--viewport", var key ]
                && Guid.TryParseExact(key, "N", out Guid identifier))
            {
                ViewportLaunch? launch = ViewportLaunch.Open(identifier);
                // If no launch exists for this identifier, the app exits without showing a window.
                if (launch is null)
                {
                    Shutdown();
                    return;
                }

                new BrowserWindow(launch.Settings, launch).Show();
                return;
            }
            new MainWindow().Show();
        }
    }
}
