/*
 * Fills the window's title, help text and button labels through Loc.T, lays it out in the
 * direction Loc.RightToLeft gives, and passes both button clicks on to the owner window.
 */
using System.Windows;

namespace LorveVo.Launcher;

/// <summary>A short help, and the two ways to a debug report.</summary>
public partial class HelpWindow : Window
{
    public HelpWindow()
    {
        InitializeComponent();
        FlowDirection = Loc.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = Loc.T("Help");
        HelpText.Text = Loc.T("HelpText");
        PlayDebugButton.Content = Loc.T("PlayDebug");
        SaveReportButton.Content = Loc.T("SaveDebugReport");
    }

    /// <summary>
    /// Owner must be a MainWindow, or the cast throws when the button is clicked.
    /// </summary>
    private async void OnPlayDebug(object sender, RoutedEventArgs e) => await ((MainWindow)Owner).PlayDebugAsync();

    private async void OnSaveReport(object sender, RoutedEventArgs e) => await ((MainWindow)Owner).SaveDebugReportAsync();
}
