namespace SollaVan.App.ViewModels;

/// <summary>Ana düğmenin durumu. Busy ilk üyedir: açılış denetimi varsayılan durumdayken başlar.</summary>
public enum MainState { Busy, Update, Play, Running, Retry }
