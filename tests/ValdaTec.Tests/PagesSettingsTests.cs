/*
 * Shows SettingsPage in a window with its config file in a temporary folder, then switches the
 * language index to Russian. It checks that the page is relabelled, including the selected theme's
 * text in the closed list, and that the language is written to the config. The environment
 * variables are saved first, and they and the language are restored in finally.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using ValdaTec.Api;
using ValdaTec.Localization;
using ValdaTec.ViewModels;
using ValdaTec.Views;

namespace ValdaTec.Tests;

public class PagesSettingsTests
{
    [Fact]
    public Task ChoosingRussianRelabelsThePageAndIsSaved() => HeadlessApp.Run(async () =>
    {
        await using var standIn = await StandIn.StartAsync();
        var dir = Directory.CreateTempSubdirectory("settings-").FullName;
        var config = Path.Combine(dir, "config.json");
        File.WriteAllText(config, $$"""{"BaseUrlOverride":"{{standIn.BaseUrl}}"}""");
        var (configDir, profileRoot) = (Environment.GetEnvironmentVariable("VAT_CONFIG_DIR"), Environment.GetEnvironmentVariable("VAT_PROFILE_ROOT"));
        Environment.SetEnvironmentVariable("VAT_CONFIG_DIR", dir);
        Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", dir);
        Loc.SetManual("en");
        try
        {
            var api = new ApiClient();
            // An empty key: this test needs no signed-in account.
            api.Configure(standIn.BaseUrl, "");
            var vm = new MainViewModel(api, _ => throw new NotSupportedException());
            var page = new SettingsPage { DataContext = vm };
            new Window { Content = page }.Show();
            var label = page.FindControl<TextBlock>("LanguageLabel")!;
            var theme = page.FindControl<ComboBox>("ThemeChoice")!;
            Assert.Equal("Interface language", label.Text);

            // Index 1 selects Russian in the view model's language list.
            vm.LanguageIndex = 1;
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("Язык интерфейса", label.Text);
            // The chosen theme's text in the closed list follows the language too.
            Assert.Equal("Как в Windows", Assert.IsType<LocText>(theme.SelectionBoxItem).Text);
            // The saved config holds Language set to ru, written as indented JSON.
            Assert.Contains("\"Language\": \"ru\"", File.ReadAllText(config));
        }
        finally
        {
            Loc.SetManual("en");
            Environment.SetEnvironmentVariable("VAT_CONFIG_DIR", configDir);
            Environment.SetEnvironmentVariable("VAT_PROFILE_ROOT", profileRoot);
        }
    });
}
