using System.Globalization;
using System.Windows;
using LorveVo.Launcher.Core;
using Microsoft.Win32;

namespace LorveVo.Launcher;

/// <summary>The client folder, the language and the channel.</summary>
public partial class SettingsWindow : Window
{
    /// Folders the client folder may not be or hold, besides the Windows folder.
    private static readonly Environment.SpecialFolder[] SystemFolders =
    [
        Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
        Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
        Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.UserProfile,
    ];

    public SettingsWindow(LauncherSettings current)
    {
        InitializeComponent();
        FlowDirection = Loc.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Title = Loc.T("Settings");
        FolderLabel.Text = Loc.T("ClientFolder");
        BrowseButton.Content = Loc.T("Browse");
        LanguageLabel.Text = Loc.T("Language");
        ChannelLabel.Text = Loc.T("Channel");
        OkButton.Content = Loc.T("Ok");
        CancelButton.Content = Loc.T("Cancel");

        // Starts as the given settings, so a cancelled window hands back the same object.
        Result = current;
        FolderBox.Text = current.ClientDir;
        // Items are CultureInfo objects made from the language codes, and the current language is
        // selected by its code.
        LanguageBox.ItemsSource = LauncherSettings.Languages.Select(CultureInfo.GetCultureInfo).ToList();
        LanguageBox.SelectedValue = current.Language;
        ChannelBox.ItemsSource = LauncherSettings.Channels;
        ChannelBox.SelectedItem = current.Channel;
    }

    /// The settings chosen; the ones given while the window isn't closed with OK.
    public LauncherSettings Result { get; private set; }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        // Opens at the folder the box currently names.
        var dialog = new OpenFolderDialog { InitialDirectory = FolderBox.Text };
        if (dialog.ShowDialog(this) is true)
        {
            FolderBox.Text = dialog.FolderName;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces are dropped before the check and before saving.
        var dir = FolderBox.Text.Trim();
        // The Windows folder and the SystemFolders are refused. The window then stays open so
        // another folder can be chosen.
        if (!FolderAccess.MayOpen(dir, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                SystemFolders.Select(Environment.GetFolderPath)))
        {
            MessageBox.Show(this, Loc.T("FolderRefused", dir), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only these three fields change; every other setting carries over through "with".
        Result = Result with
        {
            ClientDir = dir,
            Language = (string)LanguageBox.SelectedValue,
            Channel = (string)ChannelBox.SelectedItem,
        };
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
