using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.ViewModels;
using ValdaTec.Views;

namespace ValdaTec.Tests;

[Collection("Profile root")]   // the process-wide VAT_PROFILE_ROOT is set per test
public class PagesFlightsTests
{
    [Fact]
    public Task FlightsPageListsTheStandInsBookings() => HeadlessApp.Run(async () =>
    {
        Loc.SetManual("en");
        await using var server = await StandIn.StartAsync();
        var root = Directory.CreateTempSubdirectory("flights-").FullName;
        Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", root);
        var dir = Directory.CreateDirectory(Path.Combine(root, "Roaming", "ValdaTec")).FullName;
        File.WriteAllText(Path.Combine(dir, "config.json"),
            JsonSerializer.Serialize(new { BaseUrlOverride = server.BaseUrl, apiKey = server.NewKey() }));
        // The page is checked without a simulator; the factory throws if anything asks for one.
        var vm = new MainViewModel(new ApiClient(), _ => throw new NotSupportedException());
        var window = new Window { Content = new FlightsPage { DataContext = vm } };
        window.Show();

        await vm.RefreshBookingsCommand.ExecuteAsync(null);
        // Runs queued UI jobs so the refreshed list is laid out before its text blocks are read.
        Dispatcher.UIThread.RunJobs();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("VDT101", texts);
        Assert.Contains("VDT207", texts);
        Assert.Contains("14,000 kg", texts);                  // a booking's cells
        Assert.Contains(Loc.T("flights.aircraftAt", ("icao", "UUEE")), texts);
        Assert.DoesNotContain(Loc.T("flights.empty"), texts);
        window.Close();
    });
}
