/*
 * Code-behind for one theme layout. Its minimize and close buttons act on whichever window hosts
 * the view.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SollaVan.App.ViewModels;

namespace SollaVan.App.Views;

public partial class Theme5View : UserControl
{
    public Theme5View() => InitializeComponent();
    /// <summary>
    /// Minimizing happens only when the view is inside a window.
    /// </summary>
    void OnMin(object s, RoutedEventArgs e) { if (Window.GetWindow(this) is { } w) w.WindowState = WindowState.Minimized; }
    void OnClose(object s, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
