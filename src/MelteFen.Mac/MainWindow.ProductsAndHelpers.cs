/*
 * Drives the label preview ("proof") lifecycle, product and pack editing, small control factories
 * and the customer license page of the main window. A preview is cached together with a JSON key
 * built from every input that shapes the label, and InvalidateProof compares that key to decide
 * whether the cached proof and bitmap still match the form. Product and pack loading share the
 * _loading flag so that setting combo boxes in code does not re-enter the selection handlers.
 * Baselines captured after loading let the dirty checks compare later edits. Saves and preview
 * generation run inside Try, which logs any exception and shows its message as the status.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MelteFen.Domain;
using MelteFen.Printing;
using MelteFen.Application;

namespace MelteFen.Mac;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Packs the selected pack id, template id, text fields, pack date, QR mode and payload, and
    /// UPC value into one JSON array string. Two calls give equal strings only when all these
    /// values match, so one string comparison stands in for comparing each input. Taking .Date
    /// drops any time of day from the key.
    /// </summary>
    string CurrentPreviewKey() => JsonSerializer.Serialize(new object?[] {
        (_labelPack.SelectedItem as ProductConfiguration)?.Id,
        (_template.SelectedItem as LabelTemplate)?.TemplateId,
        _lot.Text,
        _date.SelectedDate?.Date,
        _facility.Text,
        _customer.Text,
        _reference.Text,
        _labelQr.Mode,
        _labelQr.Payload,
        _labelUpc.Value });

    /// <summary>
    /// Called after an input changes. It keeps the current proof when its stored key still equals
    /// the key of the current inputs. Otherwise it clears the proof, the image, the save button and
    /// the calculated text.
    /// </summary>
    void InvalidateProof()
    {
        // Runs before the early return so print button state follows every change, even when the
        // proof survives.
        UpdatePrintButtons();
        if (_proof is not null && _proofKey == CurrentPreviewKey())
            return;
        _proof = null;
        _saveProof.IsEnabled = false;
        _preview.Source = null;
        // The image control is detached first, then the bitmap is disposed and dropped.
        _bitmap?.Dispose();
        _bitmap = null;
        // The hint asks for a lot first when the lot box is blank or whitespace.
        _previewNote.Text = string.IsNullOrWhiteSpace(_lot.Text) ? "Enter a lot / batch, then generate a preview." : "Generate a preview to review the current values.";
        _calculated.Text = "";
    }

    void GeneratePreview()
    {
        ClearStatus();
        // Clearing the key first makes InvalidateProof discard the old proof even when nothing
        // changed, so each generate starts from an empty preview.
        _proofKey = null;
        InvalidateProof();
        Try(() =>
        {
            // Throwing here lets Try turn the missing selection into a status message instead of
            // an unhandled error.
            if (_labelPack.SelectedItem is not ProductConfiguration pack || _template.SelectedItem is not LabelTemplate template || _date.SelectedDate is null)
                throw new InvalidOperationException("Select a product, pack, template and pack date.");
            var request = CreateLabelRequest();
            _proof = _workspace.Printing.PreviewPrint(request);
            // The key is recorded only after PreviewPrint returns, so it describes exactly the
            // inputs this proof was built from.
            _proofKey = CurrentPreviewKey();
            // The PNG bytes are decoded into a bitmap; the stream is disposed once the Bitmap
            // constructor has read it.
            using (var stream = new MemoryStream(_proof.RasterPngBytes))
                _bitmap = new Bitmap(stream);
            _preview.Source = _bitmap;
            // Saving the proof is offered only when the current license allows printing.
            _saveProof.IsEnabled = _workspace.Owner.CurrentLicense.PrintingAllowed;
            var model = _workspace.Workflow.CreateLabelModel(request);
            _labelQr.Preview(request);
            // GTIN and voice pick code come from the label model built from the same request; pack
            // week is derived from the request's pack date.
            _calculated.Text = $"GTIN  {model.Gtin}\nVoice Pick  {model.VoicePickCode}     Pack Week  {OptionalJobDetailsService.CalculatePackWeek(request.PackDate)}";
            // The suffix is chosen in order: production output first, then public demo, otherwise
            // a development proof marking, followed by any UPC override summary.
            _previewNote.Text = template.Name + (_workspace.ProductionOutput ? "\nLabel preview" : _workspace.PublicDemo ? "\nDEMO label · Not for product use" : "\nDevelopment proof · Not for production") + UpcOverrideSummary(request);
        });
    }

    async Task SelectProduct()
    {
        // Ignores selection events raised while fields are being filled in code.
        if (_loading)
            return;
        var requested = _products.SelectedItem as Product;
        // If the user keeps editing, the previous product is reselected with _loading set so this
        // reassignment does not run the handler again.
        if (!await AllowDiscard())
        {
            _loading = true;
            _products.SelectedItem = _editingProduct;
            _loading = false;
            return;
        }
        LoadProduct(requested);
    }

    async Task SelectPack()
    {
        if (_loading)
            return;
        var requested = _packs.SelectedItem as ProductConfiguration;
        // Only pack edits are checked here, since switching packs leaves the product fields
        // untouched.
        if (!await AllowDiscardPack())
        {
            _loading = true;
            _packs.SelectedItem = _editingPack;
            _loading = false;
            return;
        }
        LoadPack(requested);
    }

    void LoadProduct(Product? p)
    {
        // With a null product every field is blanked and Active defaults to checked.
        _loading = true;
        _editingProduct = p;
        _name.Text = p?.Name ?? "";
        _commodity.Text = p?.Commodity ?? "";
        _variety.Text = p?.Variety ?? "";
        _brand.Text = p?.Brand ?? "";
        _productActive.IsChecked = p?.Active ?? true;
        // Only packs whose ProductId equals this product's id are listed, and the first one is
        // selected.
        var packs = _workspace.Repository.GetProductConfigurations(true).Where(x => x.ProductId == p?.Id).ToList();
        _packs.ItemsSource = packs;
        _packs.SelectedItem = packs.FirstOrDefault();
        // Called directly because _loading suppresses the selection handler that would otherwise
        // load it.
        LoadPack(_packs.SelectedItem as ProductConfiguration);
        // Baselines are taken after all fields are filled so the dirty checks start clean.
        _productBaseline = ProductKey();
        _packBaseline = PackKey();
        _loading = false;
    }

    void LoadPack(ProductConfiguration? p)
    {
        // Restores the caller's flag rather than clearing it, so when LoadProduct calls this,
        // _loading stays set until LoadProduct finishes.
        var oldLoading = _loading;
        _loading = true;
        _editingPack = p;
        _packName.Text = p?.PackSize ?? "";
        _gtin.Text = p?.Gtin ?? "";
        // A new pack starts with USA and TX as its origin defaults.
        _country.Text = p?.CountryOfOrigin ?? "USA";
        _state.Text = p?.DefaultOriginSubdivisionCode ?? "TX";
        _plu.Text = p?.Plu ?? "";
        _upc.Text = p?.Upc ?? "";
        _organic.Text = p?.OrganicDesignation ?? "";
        _packActive.IsChecked = p?.Active ?? true;
        // Index 1 means UPC and index 0 means PLU; SavePack maps the index back the same way.
        _identifier.SelectedIndex = p?.BasicCaseIdentifierMode == BasicCaseIdentifierMode.Upc ? 1 : 0;
        // The first entry, with an empty TemplateId, stands for no pack-specific template; a null
        // DefaultTemplateId maps to "" and selects it.
        var options = new List<LabelTemplate> { new() { TemplateId = "", Name = "Use customer / application default" } };
        options.AddRange(_workspace.ActiveTemplates);
        var selectedTemplate = p?.DefaultTemplateId ?? "";
        // A stored template id that is not among the active templates gets its own entry, for
        // example "X" becomes "Unavailable: X", so the First call below always finds a match and
        // the id is kept on save.
        if (!options.Any(t => t.TemplateId == selectedTemplate))
            options.Add(new LabelTemplate { TemplateId = selectedTemplate, Name = $"Unavailable: {selectedTemplate}" });
        _preferredTemplate.ItemsSource = options;
        _preferredTemplate.SelectedItem = options.First(t => t.TemplateId == selectedTemplate);
        LoadPackDefaults(p);
        _packBaseline = PackKey();
        _loading = oldLoading;
    }

    void SaveProduct()
    {
        Try(() =>
        {
            // A product cannot be saved while the pack has unsaved edits.
            if (PackDirty)
                throw new InvalidOperationException("Save or discard the Pack changes before saving the Product.");
            var product = new Product
            {
                Id = _editingProduct?.Id ?? 0,
                LicensedCompanyId = _editingProduct?.LicensedCompanyId ?? (_productCompany.SelectedItem as LicensedCompany)?.CompanyId,
                Name = _name.Text,
                Commodity = _commodity.Text,
                Variety = _variety.Text,
                Brand = _brand.Text,
                Active = _productActive.IsChecked == true
            };
            _workspace.Companies.SaveProduct(product);
            ReloadCompanyProducts(product.Id);
            ReloadLabels();
            SetStatus("Product saved on this Mac.", false);
        });
    }

    void SavePack()
    {
        Try(() =>
        {
            _workspace.RequireNoPendingRestore();
            if (_editingProduct is null || _editingProduct.Id <= 0 || ProductDirty)
                throw new InvalidOperationException("Save the Product before saving its Pack.");
            _workspace.RequireCustomerCompany(_editingProduct.LicensedCompanyId);
            // A new pack gets the product id and an empty 2D code type; an existing pack is
            // re-read from the repository, so fields not edited on this form keep their stored
            // values.
            var p = _editingPack is null ? new ProductConfiguration { ProductId = _editingProduct.Id, TwoDimensionalCodeType = "" } : _workspace.Repository.GetProductConfiguration(_editingPack.Id);
            p.DefaultTemplateId = (_preferredTemplate.SelectedItem as LabelTemplate)?.TemplateId;
            p.PackSize = _packName.Text;
            p.Gtin = _gtin.Text;
            // Country and subdivision are trimmed and upper-cased before validation, so " mx "
            // becomes "MX" and passes the check below.
            p.CountryOfOrigin = _country.Text?.Trim().ToUpperInvariant();
            p.DefaultOriginSubdivisionCode = _state.Text?.Trim().ToUpperInvariant();
            p.Plu = _plu.Text;
            p.Upc = _upc.Text;
            p.OrganicDesignation = _organic.Text;
            p.Active = _packActive.IsChecked == true;
            p.BasicCaseIdentifierMode = _identifier.SelectedIndex == 1 ? BasicCaseIdentifierMode.Upc : BasicCaseIdentifierMode.Plu;
            ApplyPackDefaults(p);
            // Both three-letter and two-letter codes are accepted for the three allowed countries.
            if (!new[] { "USA", "US", "MEX", "MX", "CAN", "CA" }.Contains(p.CountryOfOrigin))
                throw new InvalidOperationException("Choose USA, MEX or CAN for country of origin.");
            var origin = OriginCatalog.ResolvePackOrigin(p);
            // The subdivision is checked only for countries whose origin requires one.
            if (OriginCatalog.RequiresSubdivision(origin.CountryCode) && !OriginCatalog.IsKnownSubdivision(origin.CountryCode, origin.SubdivisionCode))
                throw new InvalidOperationException("Enter a valid state or province code.");
            _workspace.Repository.SaveProductConfiguration(p);
            // Rebinding the pack list under _loading keeps SelectPack from firing; First throws if
            // the saved pack is missing, and Try reports it.
            _loading = true;
            var packs = _workspace.Repository.GetProductConfigurations(true).Where(x => x.ProductId == p.ProductId).ToList();
            _packs.ItemsSource = packs;
            _packs.SelectedItem = packs.First(x => x.Id == p.Id);
            _loading = false;
            // Reloading resets the pack baseline, so the pack no longer counts as dirty.
            LoadPack(_packs.SelectedItem as ProductConfiguration);
            ReloadLabels();
            SetStatus("Pack and label defaults saved. Generate a fresh preview to check the layout.", false);
        });
    }

    /// <summary>
    /// Changing product replaces both product and pack fields, so either kind of pending edit asks
    /// first.
    /// </summary>
    Task<bool> AllowDiscard() => ProductDirty || PackDirty ? ConfirmDiscard() : Task.FromResult(true);
    Task<bool> AllowDiscardPack() => PackDirty ? ConfirmDiscard() : Task.FromResult(true);

    /// <summary>
    /// Shows a modal dialog that resolves to true for Discard and false for Keep editing.
    /// </summary>
    async Task<bool> ConfirmDiscard()
    {
        var dialog = new Window { Title = "Unsaved changes", Width = 450, Height = 210, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 18 };
        panel.Children.Add(Text("Discard unsaved changes?", 20, "#173D2C", FontWeight.SemiBold));
        panel.Children.Add(Text("Stay here to save your changes, or discard them.", 14, "#53665C"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var keep = Button("Keep editing"); var discard = Button("Discard");
        keep.Click += (_, _) => dialog.Close(false); discard.Click += (_, _) => dialog.Close(true);
        actions.Children.Add(keep); actions.Children.Add(discard); panel.Children.Add(actions); dialog.Content = panel;
        return await dialog.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Any exception is logged to diagnostics and its message shown as an error status; nothing is
    /// rethrown.
    /// </summary>
    void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { _workspace.Diagnostics.Error("Application", "MainWindow", ex); SetStatus(ex.Message, true); }
    }

    static IBrush Brush(string color) => new SolidColorBrush(Color.Parse(color));

    /// <summary>
    /// Text wraps, and weight falls back to normal when none is given.
    /// </summary>
    static TextBlock Text(string text, double size, string color, FontWeight? weight = null) => new()
    {
        Text = text, FontSize = size, Foreground = Brush(color), FontWeight = weight ?? FontWeight.Normal, TextWrapping = TextWrapping.Wrap
    };

    static TextBox Input(string hint) => new() { Watermark = hint, HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 38 };

    /// <summary>
    /// Each item is displayed through a binding to the property named by member.
    /// </summary>
    static ComboBox Choice(string member) => new() { DisplayMemberBinding = new Binding(member), HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 38 };

    /// <summary>
    /// Primary buttons get the dark fill with white text; others get the light fill.
    /// </summary>
    static Button Button(string text, bool primary = false) => new()
    {
        Content = text, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
        MinHeight = 40, Padding = new Thickness(12, 8), Background = Brush(primary ? "#246B43" : "#EFF4EF"),
        Foreground = Brush(primary ? "#FFFFFF" : "#234C34"), CornerRadius = new CornerRadius(6)
    };

    static Button Nav(string text) => new()
    {
        Content = text, Background = Brush("#244D38"), Foreground = Brush("#FFFFFF"), HorizontalAlignment = HorizontalAlignment.Stretch,
        MinHeight = 42, CornerRadius = new CornerRadius(6)
    };

    /// <summary>
    /// Places a small semibold caption above the given control.
    /// </summary>
    static StackPanel Field(string label, Control field)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(Text(label, 10, "#61766A", FontWeight.SemiBold));
        panel.Children.Add(field);
        return panel;
    }

    static Border Card(Control child) => new()
    {
        Background = Brush("#FFFFFF"), CornerRadius = new CornerRadius(12), Padding = new Thickness(20), Child = child, VerticalAlignment = VerticalAlignment.Top
    };

    static Border Banner(string text) => new()
    {
        Background = Brush("#E4ECE2"), CornerRadius = new CornerRadius(7), Padding = new Thickness(14, 11),
        Child = Text(text, 12, "#405C42")
    };

    static StackPanel Page(string title, string subtitle)
    {
        var panel = new StackPanel { Margin = new Thickness(28), Spacing = 12 };
        panel.Children.Add(Text(title, 30, "#173D2C", FontWeight.SemiBold));
        panel.Children.Add(Text(subtitle, 14, "#65766C"));
        return panel;
    }

    /// <summary>
    /// Horizontal scrolling is off, so content is laid out to the window width and text wraps.
    /// </summary>
    static ScrollViewer Scroll(Control content) => new() { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    Control BuildCustomerLicense()
    {
        // Offline mode relabels the two license buttons and shows the renewal-file instructions.
        var offline = _workspace.CustomerLicense.IsOffline;
        var panel = Page("Customer license", "Review your company allowance and expiration, or import a renewal.");
        if (!_workspace.ProductionOutput)
            panel.Children.Add(Banner(_workspace.CustomerLicense.LocalTesting
                ? "Local customer preview · Licensing service runs on this Mac. Labels remain marked for development."
                : "Customer preview · Labels remain marked for development until the production release is qualified."));
        var stack = new StackPanel { Spacing = 16, MaxWidth = 800, HorizontalAlignment = HorizontalAlignment.Left };
        if (offline)
        {
            _activateCustomer.Content = "Apply renewal…";
            _checkCustomer.Content = "Verify license";
        }
        _activationField = Field("ACTIVATION CODE", _activationCode);
        stack.Children.Add(_customerSummary);
        stack.Children.Add(_activationField);
        stack.Children.Add(_activateCustomer);
        stack.Children.Add(_checkCustomer);
        stack.Children.Add(_customerCheck);
        // Locking admin access goes through the license service, then refreshes the page state.
        _lockCustomerAdmin.Click += (_, _) =>
        {
            _workspace.CustomerLicense.LockAdmin();
            RefreshCustomerLicense();
        };
        stack.Children.Add(_lockCustomerAdmin);
        stack.Children.Add(Text("Your company allowance is shared across all your Macs. There is no limit on the number of Macs. Company names and limits are managed by your provider. Products and print History are stored separately on each Mac.", 14, "#53665C"));
        stack.Children.Add(Text(offline
            ? "Works without internet access. Choose Apply renewal and select the newer license file supplied by Northfield Farm Services. No admin passcode is needed, even after expiration. Only a valid signed renewal for this customer can change the company allowance or expiration. Keep your license file and a backup for a replacement Mac."
            : "The app checks your license on launch and periodically while open. If the license expires or access is suspended, renewal and backup remain available.", 14, "#53665C"));
        _activateCustomer.Click += async (_, _) => await ActivateCustomer();
        _checkCustomer.Click += async (_, _) => await CheckCustomerLicense(true);
        // Checks the license once a minute with false passed, while the button passes true.
        _customerTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _customerTimer.Tick += async (_, _) => await CheckCustomerLicense(false);
        _customerTimer.Start();
        // The timer is stopped when the window closes so ticks do not run afterwards.
        Closed += (_, _) => _customerTimer.Stop();
        panel.Children.Add(Card(stack));
        // Fills the summary and controls from the current license state before the page is shown.
        RefreshCustomerLicense();
        return Scroll(panel);
    }
}
