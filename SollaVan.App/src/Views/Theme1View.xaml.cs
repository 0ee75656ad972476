using System.Windows.Controls;

namespace SollaVan.App.Views;

/// <summary>Tema 1: üst çubuk ve sayfalar.</summary>
public partial class Theme1View : UserControl
{
    public Theme1View() => InitializeComponent();
}
