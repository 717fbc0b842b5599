/*
 * Modal prompt that records whether a browsing session is saved or destroyed; closing it without
 * either button leaves Choice at its default.
 */
using System.Windows;

namespace Renromex.ViewPort;

/// <summary>Asks whether an in-progress browsing session should be saved or destroyed.</summary>
public partial class SessionCloseWindow : Window
{
internal SessionCloseWindow(bool canSave)
{
InitializeComponent();
// When canSave is false, Destroy or closing the window are the only ways out.
SaveButton.IsEnabled = canSave;
}

internal SessionCloseChoice Choice { get; private set; }

private void Save_Click(object sender, RoutedEventArgs e)
{
Choice = SessionCloseChoice.Save;
DialogResult = true;
}

private void Destroy_Click(object sender, RoutedEventArgs e)
{
Choice = SessionCloseChoice.Destroy;
DialogResult = true;
}
}

internal enum SessionCloseChoice
{
Save,
Destroy
}
