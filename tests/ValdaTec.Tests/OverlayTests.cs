/*
 * Tests for the landing overlay on the headless UI thread. The first shows the touchdown, gate and
 * summary cards in a window and reads their text blocks. OnScreen reaches the overlay's private
 * _window by reflection to get the card its OverlayView currently shows. The second attaches an
 * in-sim plate host, lets a panel client announce itself by polling, and checks that the card is
 * then served over HTTP instead of shown in a window.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using ValdaTec.Api;
using ValdaTec.Flight;
using ValdaTec.Localization;
using ValdaTec.Overlay;
using ValdaTec.Overlay.InSim;

namespace ValdaTec.Tests;

public class OverlayTests
{
    /// <summary>
    /// Null when the overlay has no window or its content is not an OverlayView.
    /// </summary>
    private static Control? OnScreen(LandingOverlay overlay) =>
        (typeof(LandingOverlay).GetField("_window", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(overlay) as Window)?.Content is OverlayView view ? view.Current : null;

    [Fact]
    public Task EachCardShowsWithTheFiguresOfWhatItWasGiven() => HeadlessApp.Run(async () =>
    {
        Loc.SetManual("en");
        // Fixes the simulator monitor's rectangle at 1920×1080 from the origin for the overlay to
        // use.
        OverlayNative.SimMonitorOverride = (0, 0, 1920, 1080);
        var overlay = new LandingOverlay();
        overlay.Configure(enabled: true, opacityLevel: 1, touchdownSec: 10);

        overlay.ShowTouchdown(new LandingGroup(42, -236, 1.11, 2, IasKt: 135, PitchDeg: 5.9, BankDeg: 0.8, BounceExcessFpm: 180));
        // The touchdown card is read after a short delay; the later cards are checked right away.
        await Task.Delay(50);
        var touchdown = Assert.IsType<TouchdownView>(OnScreen(overlay));
        // The rate is shown with a typographic minus sign, not an ASCII hyphen.
        Assert.Equal("−236", touchdown.FindControl<TextBlock>("FpmValue")!.Text);
        Assert.Equal("1.11", touchdown.FindControl<TextBlock>("GValue")!.Text);
        Assert.Equal("2 touchdowns", touchdown.FindControl<TextBlock>("BounceText")!.Text);
        Assert.Contains("135", touchdown.FindControl<TextBlock>("Details")!.Text);

        overlay.ShowGate(OverlayCards.GateSamples[1]);
        var gate = Assert.IsType<GateView>(OnScreen(overlay));
        Assert.Equal(Loc.T("overlay.gate.unstable"), gate.FindControl<TextBlock>("Title")!.Text);

        // A lowercase grade is shown in capitals.
        overlay.ShowSummary(new PreviewDto { Grade = "b", ScoreTotal = 87, XpAwarded = 120, LandingRateFpm = 180 });
        var summary = Assert.IsType<SummaryView>(OnScreen(overlay));
        Assert.Equal("B", summary.FindControl<TextBlock>("Grade")!.Text);
        Assert.Equal("87", summary.FindControl<TextBlock>("Score")!.Text);
        overlay.SetEnabled(false);
    });

    [Fact]
    public Task InSimTargetServesTheCardToThePanel() => HeadlessApp.Run(async () =>
    {
        using var host = new InSimPlateHost(() => []);
        host.Start();
        Assert.NotNull(host.Port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{host.Port}") };
        // The MSFS panel announces itself by polling the state.
        await http.GetStringAsync(PlateServer.StatePath + "?client=msfs");
        var overlay = new LandingOverlay();
        overlay.SetInSim(host);
        overlay.Configure(enabled: true, opacityLevel: 1, touchdownSec: 10);

        overlay.ShowTouchdown(OverlayCards.Samples[0]);
        using var state = JsonDocument.Parse(await http.GetStringAsync(PlateServer.StatePath));
        Assert.True(state.RootElement.GetProperty("seq").GetInt32() > 0);
        var png = await http.GetByteArrayAsync(PlateServer.CardPath);
        // The card arrives as image bytes whose first four match the expected header.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // With an in-sim target the card goes to the panel and no window content is shown.
        Assert.Null(OnScreen(overlay));
    });
}
