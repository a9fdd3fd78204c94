using CommunityToolkit.Mvvm.Input;
using ValdaTec.Api;

namespace ValdaTec.ViewModels;

public partial class MainViewModel
{
    /// <summary>The screenshot dialog's "open flight on website": the accepted result the dialog checked.</summary>
    [RelayCommand]
    private void OpenScreenshotResult() =>
        OpenHistoryResult(new TrackerHistoryFlight { Id = _screenshotResultId ?? "", Kind = _screenshotResultKind ?? "" });
}
