/*
 * Two click handlers act on the MainViewModel in DataContext: one opens InstallFolder in Explorer,
 * the other lets the user choose GameDirectory with a folder picker.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using SollaVan.App.Localization;
using SollaVan.App.ViewModels;
using Microsoft.Win32;

namespace SollaVan.App.Views;

public partial class PagesView : System.Windows.Controls.UserControl
{
    public PagesView()
    {
        InitializeComponent();
    }

    private void OnOpenFolder(object s, RoutedEventArgs e)
    {
        // The handler does nothing without a MainViewModel or when the folder does not exist.
        if (DataContext is not MainViewModel vm || !Directory.Exists(vm.InstallFolder)) return;
        try
        {
            // Quoting keeps a path with spaces as a single argument. The returned Process is
            // disposed at once.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{vm.InstallFolder}\"")
            { UseShellExecute = true })?.Dispose();
        }
        catch {
        }
    }

    private void OnBrowse(object s, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var dlg = new OpenFolderDialog
        {
            Title = Loc.I["settings.folder"],
            InitialDirectory = Directory.Exists(vm.GameDirectory) ? vm.GameDirectory : null
        };
        // Only a confirmed dialog writes GameDirectory. InitialDirectory is null when the current
        // directory does not exist.
        if (dlg.ShowDialog(Window.GetWindow(this)) == true) vm.GameDirectory = dlg.FolderName;
    }
}
