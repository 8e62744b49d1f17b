/*
 * Builds the modal update dialogs opened from the main window. Show picks one of two flows: when
 * AutomaticUpdates.Available is true it shows a small settings dialog that toggles automatic
 * updates or hands a check to AutomaticUpdates. Otherwise it builds a manual dialog that checks
 * for a release, downloads and verifies an installer into the user's Downloads folder, and reveals
 * it in Finder. In the manual dialog, the local CheckAsync and the three button handlers share the
 * release and installer variables and one cancellation source, which closing the dialog cancels.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace MelteFen.Mac;

public static class UpdateWindow
{
    /// <summary>A Check for Updates button to place on the main screen.</summary>
    public static Button Button(Window owner)
    {
        var button = new Button { Content = "Check for Updates", Padding = new Avalonia.Thickness(18, 10) };
        // Each click opens a fresh dialog owned by the given window; the button is returned
        // unplaced, so the caller adds it to a layout.
        button.Click += async (_, _) => await Show(owner);
        return button;
    }

    public static async Task Show(Window owner)
    {
        // In the automatic case nothing below runs; the manual dialog is never built.
        if (AutomaticUpdates.Available) { await ShowAutomatic(owner); return; }
        var version = typeof(UpdateWindow).Assembly.GetName().Version!.ToString(3);
        var dialog = new Window
        {
            Title = "PELDELIN Tag Print · Updates",
            Width = 670,
            Height = 580,
            MinWidth = 570,
            MinHeight = 450,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#F3F6F3"))
        };

        var stack = new StackPanel { Margin = new Thickness(30), Spacing = 18 };
        stack.Children.Add(Text("Keep PELDELIN Tag Print up to date", 25));
        stack.Children.Add(Text($"Installed version {version}", 15));
        stack.Children.Add(Text("Checks use an internet connection. Your customer data and license are not sent. Printing and offline licensing do not depend on checking for updates.", 15));
        var status = Text("Ready to check.", 15);
        var notes = Text("", 15);
        var check = new Button { Content = "Check now", Padding = new Thickness(18, 10) };
        var download = new Button { Content = "Download verified installer", Padding = new Thickness(18, 10), IsVisible = false };
        var reveal = new Button { Content = "Show installer in Finder", Padding = new Thickness(18, 10), IsVisible = false };
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, IsVisible = false };
        var close = new Button { Content = "Close", Padding = new Thickness(18, 10) };
        close.Click += (_, _) => dialog.Close();
        // Disposed only when Show returns after ShowDialog completes, so the handlers can use its
        // token while the dialog is open; closing the dialog cancels any running check or download
        // first.
        using var cts = new CancellationTokenSource();
        dialog.Closed += (_, _) => cts.Cancel();
        stack.Children.Add(status);
        stack.Children.Add(notes);
        stack.Children.Add(progress);
        stack.Children.Add(check);
        stack.Children.Add(download);
        stack.Children.Add(reveal);
        stack.Children.Add(Text("Finish printing before installation. The installer asks you to close PELDELIN Tag Print. When you open the updated app, a verified safety backup protects each existing customer database before it is upgraded. Your license stays in place."));
        stack.Children.Add(close);
        dialog.Content = new ScrollViewer { Content = stack };

        using var updater = new MacAppUpdates();
        // Holds the release from the last successful check; a failed check leaves the previous
        // value, and the download handler does nothing while it is null.
        MacUpdateRelease? release = null;
        string? installer = null;
        // Hides the download and reveal buttons before fetching, so an earlier result cannot be
        // acted on mid-check; the finally re-enables Check now after success, failure or
        // cancellation alike.
        async Task CheckAsync()
        {
            check.IsEnabled = false;
            download.IsVisible = false;
            reveal.IsVisible = false;
            notes.Text = "";
            status.Text = "Checking for updates…";
            try
            {
                // The running macOS version is read first so the result can report whether the
                // newer release is compatible with this Mac.
                var result = await updater.CheckAsync(version, await MacUpdateInstallerVerifier.MacOSVersion(cts.Token), cts.Token);
                release = result.Release;
                // An incompatible release names its minimum macOS and leaves the download button
                // hidden; only a newer, compatible release offers a download.
                status.Text = !result.Available
                    ? "You have the latest available version."
                    : !result.Compatible
                        ? $"A newer version requires macOS {release.MinimumMacOS} or later. Your installed app can still be used."
                        : $"Version {release.Version} is available.";
                if (result.Available) { notes.Text = release.Notes; download.IsVisible = result.Compatible; }
            }
            catch (Exception ex)
            {
                MacDiagnosticLog.Current?.Error("Updates", "Check release", ex);
                // The error is logged first; cancellation, including closing the dialog, and
                // network failures get fixed wording, while any other exception shows its own
                // message.
                status.Text = ex is OperationCanceledException
                    ? "The check did not finish. Try again when connected. Offline printing is unchanged."
                    : ex is HttpRequestException
                        ? "Could not reach the update service. Check your connection or try later. Offline printing is unchanged."
                        : ex.Message;
            }
            finally { check.IsEnabled = true; }
        }
        check.Click += async (_, _) => await CheckAsync();
        download.Click += async (_, _) =>
        {
            if (release == null) return;
            // When the owner is the main window it can refuse the download, and its out message is
            // shown instead; other owners skip this check.
            if (owner is MainWindow main && !main.UpdateReady(out var blocked)) { status.Text = blocked; return; }
            // Both action buttons stay disabled until the finally block, so a check and a download
            // cannot overlap.
            check.IsEnabled = false;
            download.IsEnabled = false;
            reveal.IsVisible = false;
            progress.IsVisible = true;
            status.Text = "Downloading and verifying the signed installer…";
            try
            {
                var destination = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                // The verifier is passed in as a delegate; progress arrives as a fraction, so 0.42
                // shows as 42 on the 0 to 100 bar, and Progress<T> posts each update to the
                // captured UI context.
                installer = await updater.DownloadAsync(
                    release,
                    destination,
                    MacUpdateInstallerVerifier.VerifyAsync,
                    new Progress<double>(v => progress.Value = v * 100),
                    cts.Token);
                status.Text = "Installer saved. ObtaTia's signature and Apple notarization verified. Finish printing, quit PELDELIN Tag Print, then open the installer. Your data and license are kept.";
                // The reveal button appears only after a successful download has stored the
                // installer path.
                reveal.IsVisible = true;
            }
            catch (Exception ex)
            {
                MacDiagnosticLog.Current?.Error("Updates", "Download and verify", ex);
                status.Text = ex is OperationCanceledException
                    ? "Download canceled or timed out. Nothing was installed."
                    : $"Nothing was installed. {ex.Message}";
            }
            finally { check.IsEnabled = true; download.IsEnabled = true; progress.IsVisible = false; }
        };
        reveal.Click += (_, _) =>
        {
            try
            {
                // Checked at click time, because the file may have been moved after the download;
                // the thrown message reaches the status line through the catch.
                if (installer == null || !System.IO.File.Exists(installer)) throw new System.IO.IOException("The installer was moved. Download it again.");
                // open -R selects the file in Finder instead of launching it; ArgumentList passes
                // the path as one argument, so spaces need no quoting.
                var start = new System.Diagnostics.ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
                start.ArgumentList.Add("-R"); start.ArgumentList.Add(installer);
                // The process handle is released at once; the dialog does not wait for Finder.
                System.Diagnostics.Process.Start(start)?.Dispose();
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        // The first check starts only once the window has opened, after every handler above is
        // attached.
        dialog.Opened += async (_, _) => await CheckAsync();
        await dialog.ShowDialog(owner);
    }

    private static async Task ShowAutomatic(Window owner)
    {
        var dialog = new Window
        {
            Title = "PELDELIN Tag Print · Updates",
            Width = 600,
            Height = 470,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = new SolidColorBrush(Color.Parse("#F3F6F3"))
        };
        var stack = new StackPanel { Margin = new Thickness(30), Spacing = 20 };
        stack.Children.Add(Text("Software updates", 26));
        stack.Children.Add(Text("PELDELIN Tag Print " + typeof(UpdateWindow).Assembly.GetName().Version!.ToString(3), 15));
        // IsChecked == true maps an indeterminate state to false, and each change is saved
        // immediately with no separate confirm step.
        var automatic = new CheckBox { Content = "Automatically download and install updates when I quit", IsChecked = AutomaticUpdates.Enabled };
        automatic.IsCheckedChanged += (_, _) => AutomaticUpdates.Enabled = automatic.IsChecked == true;
        stack.Children.Add(automatic);
        stack.Children.Add(Text("Updates wait until printing is idle and changes are saved. A verified safety backup protects your database. Your products, history and license stay on this Mac.", 15));
        stack.Children.Add(Text("An internet connection is needed only to check and download. Printing works offline. Customer records and licenses are never sent to the update service.", 15));
        var check = new Button { Content = "Check now", Padding = new Thickness(18, 10) };
        // The dialog closes before the check starts, so the check runs with the settings dialog
        // already gone.
        check.Click += (_, _) => { dialog.Close(); AutomaticUpdates.Check(); };
        stack.Children.Add(check);
        var done = new Button { Content = "Done", Padding = new Thickness(18, 10) };
        done.Click += (_, _) => dialog.Close();
        stack.Children.Add(done);
        dialog.Content = new ScrollViewer { Content = stack };
        await dialog.ShowDialog(owner);
    }

    /// <summary>
    /// Shared text helper: every label wraps and uses one foreground colour, and size defaults to
    /// 15 when omitted.
    /// </summary>
    private static TextBlock Text(string value, int size = 15) => new()
    {
        Text = value,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.Parse("#173D2C"))
    };
}
