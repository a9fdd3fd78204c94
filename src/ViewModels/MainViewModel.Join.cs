using Avalonia.Threading;

namespace ValdaTec.ViewModels;

// The view model's members that its own lines call: they join the parts built for the program
// (auto mode, recorder, services) to the window.
public partial class MainViewModel
{
    /// <summary>Runs <paramref name="action"/> on the UI thread (callers come from sim and network threads).</summary>
    private static void Post(Action action) => Dispatcher.UIThread.Post(action);

    /// <summary>The pilot's initials for the account badge: first letters of the first two words.</summary>
    public string PilotInitials => string.Concat(PilotName.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Take(2).Select(w => char.ToUpperInvariant(w[0])));

    /// <summary>Pilot name and, when known, the airline: the account line of Settings and the stats page.</summary>
    public string AccountLine => string.IsNullOrWhiteSpace(AccountAirline) ? PilotName : $"{PilotName} · {AccountAirline}";
}
