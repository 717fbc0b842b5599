/*
 * Fills the About window with the assembly version and a list of licence notices, keeping only
 * notices whose text can actually be found. A notice is either a resource embedded in the assembly
 * or a file in a Licenses folder under the app's base directory. Picking a notice in the combo box
 * loads its text into the read-only box, and each link opens through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Renromex.ViewPort
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Embedded notice resource names are this prefix plus the notice's file name, so the
        /// existence check and the loader must build the name the same way.
        /// </summary>
        private const string NoticePrefix = "Renromex.ViewPort.Notices.";

        public AboutWindow()
        {
            InitializeComponent();

            var assembly = typeof(AboutWindow).Assembly;
            VersionText.Text = $"Version {assembly.GetName().Version?.ToString(3)} · © 2026 Renromex Technologies";

            Notice[] notices =
            {
                new(".NET runtime license", "dotnet-license.txt"),
                new(".NET third-party notices", "dotnet-third-party-notices.txt"),
                new("Windows Desktop / WPF license", "windowsdesktop-license.txt"),
                new("Microsoft Edge WebView2 SDK license", "webview2-license.txt"),
                new("NSIS installer license", "nsis-license.txt", true)
            };
            HashSet<string> embedded = assembly.GetManifestResourceNames()
                .ToHashSet(StringComparer.Ordinal);
            // Embedded notices are matched by exact ordinal name against the manifest list, while
            // installed ones are checked on disk, so missing notices never appear.
            NoticesCombo.ItemsSource = notices
                .Where(notice => notice.InstalledFile
                    ? File.Exists(GetInstalledNoticePath(notice))
                    : embedded.Contains(NoticePrefix + notice.FileName))
                .ToArray();
            // Selecting the first item raises SelectionChanged, which shows its text straight
            // away.
            NoticesCombo.SelectedIndex = 0;
        }

        private static string GetInstalledNoticePath(Notice notice)
            => Path.Combine(AppContext.BaseDirectory, "Licenses", notice.FileName);

        private void Notice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection can be empty, for example when no notice passed the filter.
            if (NoticesCombo.SelectedItem is not Notice notice)
            {
                return;
            }

            // A missing resource yields a null stream and falls back to the same message that file
            // read errors get.
            try
            {
                using Stream? stream = notice.InstalledFile
                    ? File.OpenRead(GetInstalledNoticePath(notice))
                    : typeof(AboutWindow).Assembly.GetManifestResourceStream(NoticePrefix + notice.FileName);
                using var reader = stream is null ? null : new StreamReader(stream);
                NoticeText.Text = reader?.ReadToEnd() ?? "This notice could not be loaded.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                NoticeText.Text = "This notice could not be loaded.";
            }
            NoticeText.ScrollToHome();
        }

        private void Website_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The event is handled here and the address is handed to the shell instead.
            e.Handled = true;
            try
            {
                // With UseShellExecute, the shell opens the URL in the default browser, and any
                // returned Process is disposed at once because nothing waits on it.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            }
            catch (System.ComponentModel.Win32Exception)
            {
                MessageBox.Show(this,
                    $"Open {e.Uri.AbsoluteUri} in your web browser.",
                    Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// When InstalledFile is true, the text is read from the Licenses folder; otherwise it
        /// comes from the embedded resource.
        /// </summary>
        private sealed record Notice(string Title, string FileName, bool InstalledFile = false);
    }
}
