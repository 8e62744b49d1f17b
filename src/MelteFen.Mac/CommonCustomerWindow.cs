/*
 * Builds the startup window that lists saved customer setups, adds new ones from a setup file, and
 * opens either the chosen customer's app or a sample demo. Adding takes two steps: picking a file
 * reads it into _review and shows its license details, and ticking the confirmation box enables
 * the import button. A successful import reloads the list and selects the new customer. Opening a
 * customer or the demo hands the app to a new window through the desktop lifetime and closes this
 * one. Errors in each step go to the status line instead of escaping.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using MelteFen.Licensing;

namespace MelteFen.Mac;

public sealed class CommonCustomerWindow : Window
{
    private readonly CustomerProviderTrust _trust;
    private readonly CustomerSetupStore _store;
    private readonly ComboBox _customers;
    private readonly TextBlock _status, _details;
    private readonly CheckBox _confirm;
    private readonly Button _import, _open;
    private ReviewedCustomerSetup? _review;
    public CommonCustomerWindow(CustomerProviderTrust trust, string home)
    {
        _trust = trust;
        // The store gets the same trust object that is later passed to setup-file reading.
        _store = new(Path.Combine(home, "Library/Application Support/PELDELIN Tag Print Customer Setups"), trust);
        _customers = new() { HorizontalAlignment = HorizontalAlignment.Left };
        _status = Text(""); _details = Text("");
        _confirm = new() { Content = "I checked the customer name and company allowance above." };
        _import = Button("Add reviewed customer"); _open = Button("Open customer");
        Title = "PELDELIN Tag Print · Customer setup"; Width = 820; Height = 760; MinWidth = 680; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.Parse("#F3F6F3")); FontFamily = new("Inter");
        StackPanel panel = new() { Margin = new(32), Spacing = 18 };
        panel.Children.Add(new TextBlock { Text = "PELDELIN Tag Print", FontSize = 30, FontWeight = FontWeight.Bold });
        panel.Children.Add(Text($"Northwind Farms LLC · Version {typeof(CommonCustomerWindow).Assembly.GetName().Version?.ToString(3)}"));
        panel.Children.Add(Text("Choose your customer, or add the customer setup file supplied by Northwind Farms. No account or internet connection is required."));
        panel.Children.Add(_customers);
        panel.Children.Add(_open);
        panel.Children.Add(UpdateWindow.Button(this));
        Button demo = Button("Try the sample demo");
        panel.Children.Add(demo);
        demo.Click += (_, _) =>
        {
            try
            {
                string demoDirectory = Path.Combine(home, "Library/Application Support", "PELDELIN Tag Print Public Demo");
                var documents = new MacEulaDocumentService(AppContext.BaseDirectory);
                var acceptance = new MacEulaAcceptanceService(demoDirectory, "public-demo-v1", "PELDELIN Tag Print sample demo", documents);
                // The demo directory is validated before any window is built, so a problem there
                // lands in the catch below and shows in the status line.
                PublicDemoWorkspace.ValidateDirectory(demoDirectory);
                // A previously accepted demo license opens the demo directly; otherwise the
                // license window comes first, and when it invokes its callback that window is
                // swapped for the demo.
                Window target = acceptance.Accepted ? PublicDemo() : new EulaWindow(
                    acceptance,
                    documents,
                    "PELDELIN Tag Print sample demo",
                    previous => Swap(previous, PublicDemo()),
                    null,
                    true);
                Swap(this, target);

                // Local function shared by both branches, so the demo opens with the same
                // workspace settings whether or not the license was accepted earlier.
                Window PublicDemo() => new MainWindow(new DevelopmentWorkspace(
                    demoDirectory, null, null, null, null, false, null, null,
                    typeof(CommonCustomerWindow).Assembly.GetName().Version!.ToString(3), true));
            }
            catch (Exception error)
            {
                MacDiagnosticLog.Current?.Error("Demo", "Open", error);
                _status.Text = $"The demo could not open: {error.Message}";
            }
        };
        panel.Children.Add(new Separator());
        Button choose = Button("Choose customer setup file…"); panel.Children.Add(choose);
        panel.Children.Add(_details); panel.Children.Add(_confirm); panel.Children.Add(_import);
        panel.Children.Add(Text("Already using a customer edition on this Mac? Close it first. The same customer's saved data and current license are reused. Starter products load only into a fresh workspace; they do not replace your edits or history."));
        panel.Children.Add(Text("For renewals, open your customer and choose Customer license → Apply renewal. This remains available after expiration and does not need your provider's admin passcode. To switch customers, quit and reopen PELDELIN Tag Print."));
        panel.Children.Add(_status);
        panel.Children.Add(Text("Support: sales@northwindfarms.example · northwindfarms.example"));
        Content = new ScrollViewer { Content = panel };
        // The confirmation box and import button stay hidden, and import stays disabled, until a
        // setup file has been read.
        _confirm.IsVisible = _import.IsVisible = false; _import.IsEnabled = false;
        // Import is enabled only while a reviewed setup exists and the box is ticked; unticking
        // disables it again.
        _confirm.IsCheckedChanged += (_, _) => _import.IsEnabled = _review is not null && _confirm.IsChecked == true;
        choose.Click += async (_, _) =>
        {
            try
            {
                var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Choose your PELDELIN customer setup", AllowMultiple = false,
                    FileTypeFilter = new FilePickerFileType[] { new("PELDELIN customer setup") { Patterns = ["*.ptisetup"] } }
                });
                // A cancelled picker leaves the current review and details untouched.
                if (files.Count == 0) return;
                // The previous review is cleared before reading, so a failed read cannot leave an
                // older setup ready for import.
                _review = null; _confirm.IsChecked = false; _details.Text = "";
                // A picked file without a local path is rejected with an IOException, which the
                // catch turns into a status message.
                _review = CommonCustomerSetup.Read(files[0].TryGetLocalPath() ?? throw new IOException("Save the setup file on this Mac first."), _trust);
                var l = _review.License;
                _details.Text = $"{l.CustomerName}\nCompany allowance: {l.CompanyLimit}\nLicense cutoff: {(l.ExpiresUtc is { } expires ? expires.ToLocalTime().ToString("MMM d, yyyy h:mm tt zzz") : "No expiration")}\nStarter catalog: {_review.Products} products / {_review.Packs} pack and GTIN records\n\nLicense signature verified. Check the starter products before printing. Existing customer records will be kept.";
                _confirm.IsVisible = _import.IsVisible = true;
                _status.Text = "Review the customer details before adding this setup.";
            }
            catch (Exception e) { _review = null; _import.IsEnabled = false; _status.Text = $"Could not read setup: {e.Message}"; }
        };
        _import.Click += (_, _) =>
        {
            try
            {
                var added = _store.Import(_review!, _confirm.IsChecked == true);
                Reload();
                _customers.SelectedItem = added;
                // The returned setup may be a different object from the reloaded rows, so the row
                // with the same customer id is selected as well.
                foreach (var row in _customers.Items.OfType<ReviewedCustomerSetup>()) if (row.License.CustomerId == added.License.CustomerId) _customers.SelectedItem = row;
                _review = null; _confirm.IsChecked = false; _confirm.IsVisible = _import.IsVisible = false; _details.Text = "";
                _status.Text = "Customer setup saved. Choose Open customer to continue. If this customer was already set up, their original setup and newer applied license were kept.";
            }
            catch (Exception e) { _status.Text = $"Setup could not be saved: {e.Message}"; }
        };
        _open.Click += (_, _) =>
        {
            try
            {
                if (_customers.SelectedItem is not ReviewedCustomerSetup c) throw new InvalidOperationException("Choose a customer first.");
                // The customer's workspace directory is set globally before the app window is
                // created, so the new window starts on this customer's data.
                Program.DataDirectory = CommonCustomerSetup.Workspace(home, c.Configuration);
                Window target = CustomerAppWindows.Create(
                    Program.DataDirectory,
                    c.Configuration,
                    customerCatalogPath: _store.CatalogPath(c));
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d) d.MainWindow = target;
                target.Show(); Close();
            }
            catch (Exception e) { MacDiagnosticLog.Current?.Error("Startup", "Open common customer app", e); _status.Text = $"Could not open customer: {e.Message}"; }
        };
        Reload();
    }
    private void Reload()
    {
        try
        {
            var rows = _store.List();
            _customers.ItemsSource = rows;
            // The first saved customer is preselected; an empty list clears the selection and
            // keeps Open customer disabled.
            _customers.SelectedIndex = rows.Length == 0 ? -1 : 0;
            _open.IsEnabled = rows.Length != 0;
        }
        catch (Exception e)
        {
            // A failed listing disables Open customer and leaves the list as it was.
            _open.IsEnabled = false;
            _status.Text = $"Saved setup could not be read: {e.Message} Contact support; your database and license have not been removed.";
        }
    }
    private static TextBlock Text(string value) => new() { Text = value, FontSize = 15, TextWrapping = TextWrapping.Wrap };
    private static Button Button(string value) => new() { Content = value, Padding = new(18, 10) };
    /// <summary>
    /// Handles each window hand-off here: the next window becomes the lifetime's main window and is
    /// shown before the previous one closes, so an open window remains throughout the change.
    /// </summary>
    internal static void Swap(Window previous, Window next)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = next;
        }

        next.Show();
        previous.Close();
    }
}
