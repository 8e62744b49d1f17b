/*
 * Runs the app headless. The assembly attribute makes this class the test application. Its builder
 * points HOME at a temporary folder, stores each newly opened window in a static field, and
 * installs the Picker storage factory. Facts click buttons found by their text and then read that
 * field to see which window appeared. Click drains the UI dispatcher so that click handlers have
 * finished before the next assertion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Controls.Platform;
using Avalonia.Threading;
using MelteFen.Domain;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MelteFen.Mac.Tests.WindowsTests))]

namespace MelteFen.Mac.Tests;

public class WindowsTests
{
    // The app writes under ~/Library: every window test runs in its own temporary home.
    internal static readonly string Home = Directory.CreateTempSubdirectory("peldelin-home-").FullName;
    internal static Window? opened;

    public static AppBuilder BuildAvaloniaApp()
    {
        // Set before the app is configured, so every later read of HOME inside the app sees the
        // temporary folder.
        Environment.SetEnvironmentVariable("HOME", Home);
        // Each opened window overwrites the field, so after a click it holds the most recently
        // opened window.
        Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened = window);
        return AppBuilder.Configure<MacApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With<IStorageProviderFactory>(new Picker());
    }

    [AvaloniaFact]
    public void SampleDemoOpensTheMainWindowOnceTheAgreementIsAccepted()
    {
        var trust = CommonCustomerSetup.ReadTrust(Path.Combine(AppContext.BaseDirectory, "provider-trust.json"));
        Click(Show(new CommonCustomerWindow(trust, Home)), "Try the sample demo");
        var eula = Assert.IsType<EulaWindow>(opened);
        Click(eula, "Read full agreement");
        // The full agreement opens as the single window owned by the agreement window.
        var reader = Assert.Single(eula.OwnedWindows);
        Assert.Contains(reader.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text!.Contains("plain agreement shipped with this build"));
        Click(reader, "Return to app");
        foreach (var box in eula.GetLogicalDescendants().OfType<CheckBox>()) box.IsChecked = true;
        Click(eula, "I Agree — Open PELDELIN Tag Print");
        var main = Assert.IsType<MainWindow>(opened);
        Assert.Equal("PELDELIN Tag Print · Sample demo", main.Title);
        Assert.Contains(main.GetLogicalDescendants().OfType<ComboBox>(), c => c.SelectedItem is Product);
        main.Close();
        // A second demo launch from a new chooser goes straight to the main window, because the
        // agreement was already accepted under this home.
        Click(Show(new CommonCustomerWindow(trust, Home)), "Try the sample demo");
        Assert.IsType<MainWindow>(opened).Close();
    }

    [AvaloniaFact]
    public void EachNavigationPageOpensWithoutAnError()
    {
        var main = Show(new MainWindow(new DevelopmentWorkspace(
            Path.Combine(Directory.CreateTempSubdirectory().FullName, PublicDemoWorkspace.FolderName),
            null, null, null, null, false, null, null, "1.4.0", true)));
        // The exact-type test picks the plain page host and skips subclasses of ContentControl,
        // such as buttons.
        var content = main.GetLogicalDescendants().OfType<ContentControl>().First(c => c.GetType() == typeof(ContentControl));
        // The status text is the first child of the grid that holds the Dismiss button.
        var status = (TextBlock)((Grid)Find(main, "Dismiss").Parent!).Children[0];
        foreach (var page in new[] { "Lot Print", "Products & packs", "Companies", "Printers", "History", "Get a license", "Support", "About", "Labels" })
        {
            var before = content.Content;
            // The page opens synchronously; the Printers page then looks for CUPS queues in the background.
            Find(main, page).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Every navigation button must replace the host's content with a new page.
            Assert.NotSame(before, content.Content);
            // A non-empty status drawn in that colour fails the fact for that page, and the
            // failure reports the page name and the status text.
            Assert.False(status.Foreground is ISolidColorBrush { Color: var color } && color == Color.Parse("#92382D") && status.Text != "",
                page + ": " + status.Text);
        }
        main.Close();
    }

    internal static T Show<T>(T window) where T : Window { window.Show(); return window; }

    internal static Button Find(Window window, string text) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == text);

    internal static void Click(Window window, string text)
    {
        Find(window, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // RunJobs runs queued dispatcher work, so windows opened by the click handler exist before
        // the caller reads the opened field.
        Dispatcher.UIThread.RunJobs();
    }
}
