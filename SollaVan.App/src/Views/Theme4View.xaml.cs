using System.Windows.Controls;

namespace SollaVan.App.Views;

/// <summary>Tema 4: üst çubuk ve sayfalar.</summary>
public partial class Theme4View : UserControl
{
    public Theme4View() => InitializeComponent();
}
