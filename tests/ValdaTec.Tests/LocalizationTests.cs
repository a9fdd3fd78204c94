using ValdaTec.Localization;

// The program keeps its language, config folder and clocks in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaTec.Tests;

public class LocalizationTests
{
    [Fact]
    public Task PluralFormFollowsTheCountInEachLanguage() => HeadlessApp.Run(() =>
    {
        // On the UI thread: a language switch publishes the texts into the running application.
        Loc.SetManual("en");
        Assert.Equal("flight", Loc.T("stats.flightsUnit", ("count", 1)));
        Assert.Equal("flights", Loc.T("stats.flightsUnit", ("count", 5)));
        Loc.SetManual("ru");
        Assert.Equal("рейса", Loc.T("stats.flightsUnit", ("count", 2)));
        Assert.Equal("рейсов", Loc.T("stats.flightsUnit", ("count", 5)));
        Assert.Equal("no.such.key", Loc.T("no.such.key"));
        return Task.CompletedTask;
    });
}
