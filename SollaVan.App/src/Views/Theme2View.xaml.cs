using System.Windows.Controls;

namespace SollaVan.App.Views;

/// <summary>Tema 2: üst çubuk ve sayfalar.</summary>
public partial class Theme2View : UserControl
{
    public Theme2View() => InitializeComponent();
}
