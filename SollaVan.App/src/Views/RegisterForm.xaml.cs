using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Linq;
using SollaVan.App.ViewModels;

namespace SollaVan.App.Views;

/// <summary>Kayıt formu — kullanıcı adı ve iki şifre alanı; dar genişlikte tek sütuna geçer.</summary>
public partial class RegisterForm : UserControl
{
    /// <summary>
    /// Changing Compact reruns the layout pass at once, so the form need not wait for a resize to
    /// switch modes.
    /// </summary>
    public static readonly DependencyProperty CompactProperty =
        DependencyProperty.Register(nameof(Compact), typeof(bool), typeof(RegisterForm),
            new PropertyMetadata(false, (d, _) => ((RegisterForm)d).OnSize(d, null)));

    public bool Compact { get => (bool)GetValue(CompactProperty); set => SetValue(CompactProperty, value); }

    public RegisterForm() { InitializeComponent(); }

    private void OnSize(object s, SizeChangedEventArgs e)
    {
        // Narrow means forced compact or under 430 device-independent pixels wide; the subtitle
        // below hides only when Compact is set.
        bool narrow = Compact || ActualWidth < 430;
        RegGrid.Columns = narrow ? 1 : 2;
        RegHint.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
        RegSub.Visibility = Compact ? Visibility.Collapsed : Visibility.Visible;
        // Dar tek sütun: etiket yerine yer tutucu; compact kapanınca etiketler ve düğme yerine döner
        foreach (var card in RegGrid.Children.OfType<StackPanel>())
            if (card.Children.Count >= 2 && card.Children[0] is TextBlock lbl) { lbl.Visibility = Compact ? Visibility.Collapsed : Visibility.Visible; Ui.SetPlaceholder(card.Children[1], Compact ? lbl.Text : ""); }
        // Outside compact mode the button goes back to the right dock it has in the markup.
        DockPanel.SetDock(SubmitBtn, Compact ? Dock.Bottom : Dock.Right);
        SubmitBtn.HorizontalAlignment = Compact ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        SubmitBtn.Margin = Compact ? new Thickness(0, 8, 0, 0) : new Thickness(10, 0, 0, 0);
    }

    private void OnVisible(object s, DependencyPropertyChangedEventArgs e)
    {
        // Hiding the form does not clear the delegates; they keep pointing at these boxes until
        // the next show replaces them.
        if (!IsVisible) return;
        if (DataContext is MainViewModel vm)
        {
            // Passwords go to the view model through a delegate that reads the boxes on demand,
            // because PasswordBox.Password cannot be bound.
            vm.RegPasswords = () => (RegPw1.Password, RegPw2.Password);
            vm.ClearPasswords = () => { RegPw1.Clear(); RegPw2.Clear(); };
        }
    }

    // Dolu/boş durumunu Tag üzerinden yansıt.
    private void OnRegPwChanged(object s, RoutedEventArgs e)
    {
        // Only the literal "filled" or null is stored, so styles can trigger on that exact Tag
        // value.
        if (s is PasswordBox pb) pb.Tag = pb.Password.Length > 0 ? "filled" : null;
    }
}
