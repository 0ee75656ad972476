using System.Windows.Controls;

namespace SollaVan.App.Views;

/// <summary>Tema 3: üst çubuk ve sayfalar.</summary>
public partial class Theme3View : UserControl
{
    public Theme3View() => InitializeComponent();
}
