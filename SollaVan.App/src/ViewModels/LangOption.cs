/*
 * View-model building blocks: a language choice, a wrapper that exposes one channel's status, a
 * base class that raises change notifications, and a command built from delegates. ChannelVm holds
 * one ChannelStatus snapshot and computes every property from it, so Update swaps the snapshot and
 * re-announces all dependent properties together.
 */
using System.ComponentModel;
using System.Windows.Input;
using SollaVan.Core;

namespace SollaVan.App.ViewModels;

public sealed record LangOption(string Code, string Name)
{
    /// <summary>
    /// Lists and combo boxes that show the record without a template display its Name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class ChannelVm : ObservableObject
{
    private ChannelStatus _c;
    public ChannelVm(ChannelStatus c) => _c = c;
    /// <summary>
    /// Id is not re-raised here, so a channel's Id is treated as fixed.
    /// </summary>
    public void Update(ChannelStatus c) { _c = c; Refresh(); }

    public void Refresh()
    {
        Raise(nameof(Name)); Raise(nameof(LongName)); Raise(nameof(Load));
        Raise(nameof(LoadText)); Raise(nameof(Online)); Raise(nameof(Level)); Raise(nameof(PlayersText));
    }

    public string Name => _c.Name;
    public int Id => _c.Id;
    public string LongName => Localization.Loc.I.F("ch.name", _c.Id);
    public bool Online => _c.Online;
    /// <summary>
    /// An online channel shows at least 0.04, so a Load of 0.01 still draws a visible bar.
    /// </summary>
    public double Load => _c.Online ? Math.Max(0.04, _c.Load) : 0;
    public string PlayersText => _c.Online ? _c.Players.ToString("N0", Localization.Loc.I.Culture) : "";
    /// <summary>0 düşük, 1 orta (sarı), 2 yüksek, 3 dolu, -1 kapalı</summary>
    public int Level => !_c.Online ? -1 : _c.Load < 0.35 ? 0 : _c.Load < 0.70 ? 1 : _c.Load < 0.92 ? 2 : 3;
    /// <summary>
    /// Level picks the text key; for example, a Load of 0.5 is level 1, "ch.mid".
    /// </summary>
    public string LoadText => Localization.Loc.I[Level switch { -1 => "ch.off", 0 => "ch.low", 1 => "ch.mid", 2 => "ch.high", _ => "ch.full" }];
}

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? n = null)
    {
        // Equal values change nothing and raise no event, and the return value tells the caller
        // whether the field was assigned.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; Raise(n); return true;
    }
}

public sealed class RelayCommand(Action<object?> run, Func<object?, bool>? can = null) : ICommand
{
    /// <summary>
    /// Handlers attach to CommandManager.RequerySuggested, so WPF re-checks CanExecute on its own
    /// and the command never raises the event itself.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add => CommandManager.RequerySuggested += value; remove => CommandManager.RequerySuggested -= value; }
    /// <summary>
    /// A command built without a predicate can always execute.
    /// </summary>
    public bool CanExecute(object? p) => can?.Invoke(p) ?? true;
    public void Execute(object? p) => run(p);
}
