using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.Sim;
using ValdaTec.ViewModels;
using ValdaTec.Views;

namespace ValdaTec.Tests;

/// <summary>The Checks page on the view model's own checks screen.</summary>
[Collection("Profile root")]   // the process-wide VAT_PROFILE_ROOT is set per test
public class PagesChecksTests
{
    [Fact]
    public async Task ChecksPageShowsTheBoardItsConnectButtonAndTheStages()
    {
        await using var server = await StandIn.StartAsync();
        var root = Directory.CreateTempSubdirectory("checks-").FullName;
        Directory.CreateDirectory(Path.Combine(root, "Roaming", "ValdaTec"));
        File.WriteAllText(Path.Combine(root, "Roaming", "ValdaTec", "config.json"), $$"""{"BaseUrlOverride":"{{server.BaseUrl}}"}""");
        Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", root);
        var api = new ApiClient();
        api.Configure(server.BaseUrl, server.NewKey());
        await HeadlessApp.Run(() =>
        {
            // No simulator: the constructor composes the not-connected checks screen.
            var vm = new MainViewModel(api, _ => Task.FromResult<ISimConnector>(new TestSimConnector()));
            var window = new Window { Width = 1280, Height = 860, Content = new ChecksPage { DataContext = vm } };
            window.Show();
            Dispatcher.UIThread.RunJobs();

            var shown = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
            Assert.Contains(Loc.T("checks.board.noSim.title"), shown);
            Assert.Contains(Loc.T("checks.stage.taxiOut"), shown);
            var connect = window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == Loc.T("checks.board.connect"));
            Assert.True(connect.IsEffectivelyVisible);
            Assert.Same(vm.Checks.ConnectSimCommand, connect.Command);
            // The page leaves the window first: a later language switch on a test thread must find
            // none of its texts still attached.
            window.Content = null;
            window.Close();
            return Task.CompletedTask;
        });
    }
}
