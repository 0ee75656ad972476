using System.Windows;
using System.Windows.Controls;

namespace SollaVan.App.Views;

/// <summary>Tema görünümlerinin üst çubuğu: sayfa düğmeleri (NavCommand), adres rozeti, küçült ve kapat.</summary>
public partial class TopBar : UserControl
{
    public TopBar() => InitializeComponent();

    /// <summary>false: küçült/kapat düğmelerini görünüm kendisi gösteriyor.</summary>
    public bool ShowWindowButtons
    {
        get => WindowButtons.Visibility == Visibility.Visible;
        set => WindowButtons.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    void OnMin(object s, RoutedEventArgs e) { if (Window.GetWindow(this) is { } w) w.WindowState = WindowState.Minimized; }
    void OnClose(object s, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
}
