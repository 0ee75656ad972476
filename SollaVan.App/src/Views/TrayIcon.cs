using System.Windows.Forms;
using SollaVan.App.Localization;

namespace SollaVan.App.Views;

/// <summary>Oyun açıkken launcher'ın tepsi simgesi: çift tık ya da menü geri getirir, menüden çıkılır.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;

    public TrayIcon(Action restore, Action exit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add(Loc.I["tray.open"], null, (_, _) => restore());
        menu.Items.Add(Loc.I["tray.exit"], null, (_, _) => exit());
        _icon = new NotifyIcon
        {
            Icon = (Environment.ProcessPath is { } p ? System.Drawing.Icon.ExtractAssociatedIcon(p) : null) ?? System.Drawing.SystemIcons.Application,
            ContextMenuStrip = menu,
        };
        _icon.DoubleClick += (_, _) => restore();
    }

    public void Show(string text)
    {
        // NotifyIcon metni en çok 127 karakter olabilir.
        _icon.Text = text.Length > 127 ? text[..127] : text;
        _icon.Visible = true;
    }

    public void HideIcon() => _icon.Visible = false;

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
