/*
 * Builds the support screen as a scrollable column. It holds contact and version text, a button
 * that saves a diagnostic ZIP to a location the user picks, a backup section and troubleshooting
 * notes. `Create` returns the content for embedding in another window. `Show` places that content
 * in its own modal window. `Text` gives every block the same wrapping and color.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MelteFen.Infrastructure;
using MelteFen.Licensing;

namespace MelteFen.Mac;

public static class SupportPanel
{
    /// <summary>
    /// `owner` supplies the storage provider for the save dialog. `license` is passed through to
    /// the report. When `backups` is given, it replaces the built-in backup reminder section.
    /// </summary>
    public static Control Create(Window owner, AppPaths paths,
        CustomerLicenseClient? license = null, Control? backups = null)
    {
        StackPanel panel = new()
        {
            Margin = new Thickness(32), Spacing = 18,
            MaxWidth = 860, HorizontalAlignment =
                HorizontalAlignment.Center,
            Children =
            {
                Text("Support", 28),
                Text("PELDELIN Tag Print · Version "
                    + MacDiagnosticLog.Version, 18),
                UpdateWindow.Button(owner),
                Text("Sample Vendor LLC\nsales@vendor.example\nhttps://vendor.example"),
                Text("Export Support Report", 21),
                Text("This ZIP contains the app and macOS versions, "
                    + "database health (not its records), backup dates, "
                    + "printer/queue names, recent job identifiers and "
                    + "submission receipts, license status/expiry/company "
                    + "allowance, and redacted technical errors. It does not "
                    + "contain your database, products, GTINs, label payloads, "
                    + "passwords or license files. Review it before emailing "
                    + "it to sales@vendor.example. Nothing is uploaded "
                    + "automatically.")
            }
        };
        Button export = new() { Content = "Export Support Report", Padding = new Thickness(18, 10) };
        TextBlock status = Text("");
        // The button is disabled for the whole export. The finally block re-enables it on every
        // exit path, including a cancelled dialog, because that early return is inside the try.
        export.Click += async (_, _) =>
        {
            // This guard drops a click that arrives while an export is still running.
            if (!export.IsEnabled)
                return;
            export.IsEnabled = false;
            try
            {
                IStorageProvider sp = owner.StorageProvider;
                FilePickerSaveOptions opts = new()
                {
                    Title = "Save support report",
                    SuggestedFileName = MacSupportReport.SuggestedName,
                    DefaultExtension = "zip",
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new[]
                    {
                        new FilePickerFileType("PELDELIN support report")
                            { Patterns = new[] { "*.zip" } }
                    }
                };
                IStorageFile? file = await sp.SaveFilePickerAsync(opts);
                if (file is null)
                    return;
                // The report is written by file path, so a picked location with no local path is
                // rejected with a message instead of being written.
                string path = file.TryGetLocalPath()
                    ?? throw new InvalidOperationException("Choose a folder on this Mac or a connected drive.");
                status.Text = "Collecting diagnostics and checking the ZIP…";
                // The export runs on a thread-pool thread so the window stays responsive while
                // diagnostics are collected.
                await Task.Run(() => new MacSupportReport(paths, license, null).Export(path, true));
                status.Text = "Support report saved and verified: " + path
                    + "\nReview the ZIP, then attach it to an email to "
                    + "sales@vendor.example. Nothing was sent automatically.";
            }
            catch (Exception ex)
            {
                // A separate log is opened at this panel's log directory rather than using
                // `MacDiagnosticLog.Current`.
                new MacDiagnosticLog(paths.LogDirectory).Error("Support", "Export report", ex);
                status.Text = "Report not saved: " + ex.Message;
            }
            finally
            {
                export.IsEnabled = true;
            }
        };
        panel.Children.Add(export);
        panel.Children.Add(status);
        if (backups is not null)
        {
            panel.Children.Add(backups);
        }
        else
        {
            panel.Children.Add(Text("Your backups", 21));
            // The backup description is computed once when the panel is built. It is recomputed
            // each time the panel is attached to a visual tree, so reopening it shows current
            // backup dates.
            TextBlock backupDate = Text(BackupReminder.Describe(paths));
            panel.Children.Add(backupDate);
            panel.AttachedToVisualTree += (_, _) =>
                backupDate.Text = BackupReminder.Describe(paths);
            panel.Children.Add(Text("Keep a backup on another drive and save "
                + "your license file separately. Contact "
                + "support if you need help restoring your "
                + "data."));
        }
        panel.Children.Add(Text("If labels do not print", 21));
        panel.Children.Add(Text("Check printer power, USB cable, labels and lid. In "
            + "Printers, refresh the queue. In History, review the "
            + "job and choose Print outcome & recovery for an unknown "
            + "result. A queue receipt does not prove the labels printed. Do not "
            + "repeatedly press Print."));
        panel.Children.Add(Text("Updates and renewals", 21));
        panel.Children.Add(Text("Back up first. Quit the customer app and install the "
            + "newer package for the same customer. Your data is kept "
            + "outside the application. For a license renewal, use "
            + "Customer license → Apply renewal; your provider's "
            + "admin passcode is not needed. If an update cannot "
            + "finish, keep the error and backup files and export a "
            + "support report."));
        // The panel shows the diagnostic log's last recorded write failure when there is one.
        if (MacDiagnosticLog.Current?.LastWriteFailure is { } failure)
            panel.Children.Add(Text(failure));
        return new ScrollViewer { Content = panel };
    }

    /// <summary>
    /// The returned task completes when the modal support window is closed.
    /// </summary>
    public static Task Show(Window owner, AppPaths paths, CustomerLicenseClient? license = null)
    {
        Window window = new()
        {
            Title = "PELDELIN Tag Print · Support",
            Width = 870, Height = 780, MinWidth = 680, MinHeight = 500,
            Background = new SolidColorBrush(Color.Parse("#F3F6F3")),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        window.Content = Create(window, paths, license);
        return window.ShowDialog(owner);
    }
    /// <summary>
    /// The default size of 15 is used for body text; headings pass larger sizes.
    /// </summary>
    internal static TextBlock Text(string text, int size = 15) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Foreground = Brushes.DarkSlateGray
    };
}
