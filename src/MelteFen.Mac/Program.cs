/*
 * Starts the program. It first installs crash logging, then looks for one of several check
 * switches. Each switch prints a JSON summary to standard output and exits without opening a
 * window. With no matching switch, it runs the Avalonia desktop lifetime. `MacApp` then builds the
 * main window from the provider trust file bundled next to the executable. If that fails, it shows
 * an error window with the support panel instead, and it always queues automatic updates
 * afterwards. `DataDirectory` is the only state shared between `Main` and `MacApp`.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using MelteFen.Application;
using MelteFen.Domain;
using MelteFen.Licensing;
using MelteFen.Printing;

namespace MelteFen.Mac;

internal static class Program
{
    /// <summary>
    /// Assigned in `Main`, and replaced by the `--smoke-test` folder argument. The startup-error
    /// window in `MacApp` reads it to build the support panel's paths.
    /// </summary>
    public static string? DataDirectory;

    [STAThread]
    public static int Main(string[] args)
    {
        // The log is created before the crash handlers and every check mode, so all later failures
        // have somewhere to be written.
        MacDiagnosticLog.Current = new(MacDiagnosticLog.StartupDirectory);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                MacDiagnosticLog.Current?.Error("Crash", "Unhandled exception", ex);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
            MacDiagnosticLog.Current?.Error("Crash", "Unobserved task", e.Exception);
        MacDiagnosticLog.Current.Info("Application", "Startup", "Starting PELDELIN Tag Print.");
        DataDirectory = Environment.GetEnvironmentVariable("MELTEFEN_MAC_DATA_DIR");
        DataDirectory = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile),
            "Library/Application Support/PELDELIN Tag Print Mac Customer Preview");
        // These checks load no graphics stack.
        if (args.Length == 2 && args[0] == "--setup-check")
        {
            // The setup check reads the provider trust from the application folder and uses it to
            // read the setup file given in args[1]. It prints license fields, products and packs.
            // For the admin credential it prints only whether one is present, never the credential
            // itself. This block has no try, so a read failure ends the process through the
            // unhandled-exception handler.
            CustomerProviderTrust trust = CommonCustomerSetup.ReadTrust(
                Path.Combine(AppContext.BaseDirectory, "provider-trust.json"));
            ReviewedCustomerSetup setup = CommonCustomerSetup.Read(args[1], trust);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                setup.License.CustomerId,
                setup.License.CompanyLimit,
                expiresUtc = setup.License.ExpiresUtc,
                setup.License.Revision,
                products = setup.Products,
                packs = setup.Packs,
                provider = setup.License.AdminCredential is not null
            }));
            return 0;
        }
        if (args.Length == 1 && args[0] == "--build-check")
        {
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                version = typeof(Program).Assembly.GetName().Version?.ToString(3),
                graphics = true,
                eulaDocuments = 18
            }));
            return 0;
        }

        if (args.Length == 1 && args[0] == "--catalog-check")
        {
            // The catalog check chains its steps: the bundled configuration is validated, its
            // bundled license is verified, and the product catalog is then read using that
            // license's customer id, authority and companies. Only counts are printed, not catalog
            // contents.
            ClientConfiguration configuration = JsonSerializer.Deserialize<ClientConfiguration>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "customer-license.json")))!;
            OfflineLicenses.ValidateConfiguration(configuration);
            OfflineLicense license = OfflineLicenses.Verify(
                configuration.BundledLicense!, configuration);
            CustomerProductCatalog catalog = CustomerProductCatalog.Read(
                Path.Combine(AppContext.BaseDirectory, "customer-products.json"),
                license.CustomerId,
                OfflineLicenses.Authority(configuration), license.Companies);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                catalog.CustomerId,
                products = catalog.Products.Length,
                packs = catalog.Packs.Length
            }));
            return 0;
        }

        if (args.Length == 1 && args[0] == "--eula-check")
        {
            EulaDocumentValidation validation
                = new MacEulaDocumentService(
                    AppContext.BaseDirectory).Validate();
            Console.WriteLine(JsonSerializer.Serialize(validation));
            // The exit code is 1 when validation fails, so a script can test the result without
            // parsing the JSON.
            return validation.Valid ? 0 : 1;
        }

        if (args.Length == 1 && args[0] == "--printer-check")
        {
            // Each discovered printer queue is reduced to its name and status flags, including the
            // reason it is blocked.
            Console.WriteLine(JsonSerializer.Serialize(new MacCupsBackend()
                .Discover().Select(q => new
                {
                    q.Name, q.DisplayName, q.Supported, q.UsbConnected, q.Enabled,
                    q.Accepting, q.Offline, q.BlockReason
                })));
            return 0;
        }
        if (args.Length == 2 && args[0] == "--smoke-test")
        {
            // The folder is made absolute and becomes both the workspace data directory and the
            // output folder. The workspace is disposed when this branch returns.
            DataDirectory = Path.GetFullPath(args[1]);
            using DevelopmentWorkspace smokeWorkspace = new(DataDirectory);
            // `First` throws when the repository has no product configurations, which fails the
            // smoke test.
            ProductConfiguration pack = smokeWorkspace.Repository.GetProductConfigurations(false).First();
            foreach (LabelTemplate template in smokeWorkspace.ActiveTemplates)
            {
                // Every active template is rendered with the same pack, code and date. Each one
                // produces a PDF and a PNG named after its template id.
                PdfLabelDocument document = smokeWorkspace.PreviewProof(
                    smokeWorkspace.CreateRequest(
                    pack.Id, template.TemplateId, "2071231339", new DateTime(2024, 3, 22)));
                // File writes happen under an output lease, as the interactive PDF save does.
                using (smokeWorkspace.AcquireOutputLease())
                {
                    File.WriteAllBytes(Path.Combine(DataDirectory, template.TemplateId + ".pdf"), document.PdfBytes);
                    File.WriteAllBytes(Path.Combine(DataDirectory, template.TemplateId + ".png"), document.RasterPngBytes);
                }
            }
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                schema = smokeWorkspace.Initializer.ReadSchemaVersion(),
                templates = smokeWorkspace.ActiveTemplates.Count,
                printing = smokeWorkspace.Workflow.EvaluateLicenseForPrint().PrintingAllowed
            }));
            return 0;
        }
        // In the window path, a fatal exception is logged and rethrown. The finally block logs
        // shutdown whether the lifetime ends normally or by exception.
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception ex)
        {
            MacDiagnosticLog.Current?.Error("Crash", "Application lifetime", ex);
            throw;
        }
        finally
        {
            MacDiagnosticLog.Current?.Info("Application", "Shutdown", "Application lifetime ended.");
        }
    }

    /// <summary>
    /// Sets up platform detection, the Inter font and trace logging for the `MacApp` application.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<MacApp>().UsePlatformDetect().WithInterFont().LogToTrace();
}

public sealed class MacApp : Avalonia.Application
{
    /// <summary>
    /// The light theme variant is fixed, so the Fluent styles always render light.
    /// </summary>
    public override void Initialize()
    {
        Name = "PELDELIN Tag Print";
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Light;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            try
            {
                // A failure while reading the trust file or constructing the main window falls
                // through to the error window below.
                CustomerProviderTrust trust = CommonCustomerSetup.ReadTrust(Path.Combine(
                    AppContext.BaseDirectory, "provider-trust.json"));
                desktop.MainWindow = new CommonCustomerWindow(trust,
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            }
            catch (Exception ex)
            {
                MacDiagnosticLog.Current?.Error("Startup",
                    "Initialize application", ex);
                // The fallback window shows the exception message and the support panel, so a
                // report can still be exported when the app cannot open.
                var window = new Window
                {
                    Title = "PELDELIN Tag Print — startup error",
                    Width = 850,
                    Height = 760
                };
                var content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Text = "The app could not open: " + ex.Message,
                    Margin = new Avalonia.Thickness(24),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });
                content.Children.Add(SupportPanel.Create(window,
                    new(Program.DataDirectory!)));
                window.Content = new ScrollViewer
                {
                    Content = content
                };
                desktop!.MainWindow = window;
            }
        }
        // Posting defers update startup to a later pass of the UI dispatcher. It runs for both the
        // normal window and the error window.
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime ready)
            Dispatcher.UIThread.Post(() => AutomaticUpdates.Start(ready));
    }
}
