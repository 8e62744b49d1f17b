/*
 * Builds three pages of the main window: label setup with preview and printing, the product and
 * pack editor, and the about page. It also includes helpers that refill the label page's company,
 * product and pack pickers and apply a pack's preferred template. ReloadLabels settles the company
 * selection first, then calls ReloadLabelProducts. That method lists products for the selected
 * company and packs for the selected product, in that order. It then invalidates any proof,
 * because each list depends on the selection above it. The pages and helpers share the picker
 * fields, the _loading and _loadingCompanies flags and _proofKey.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using MelteFen.Domain;
using MelteFen.Application;
using MelteFen.Licensing;
namespace MelteFen.Mac;
public sealed partial class MainWindow : Window
{
    Control BuildLabels()
    {
        var c=Page("Labels","Preview and print labels using your saved products and packs.");
        // The banner appears only when the workspace is not in production output mode, and its
        // wording depends on whether it is a public demo.
        if(!_workspace.ProductionOutput)c.Children.Add(Banner(_workspace.PublicDemo?
            "Sample demo · Every label is marked DEMO — NOT FOR PRODUCT USE. Your licensed customer data stays separate.":
            "Development labels · Complete Owner setup and activate a valid license for marked output."));
        // The starting five-column layout holds the setup card, a 16-unit gap, the job card, a
        // gap, and the preview card with a 1.45 share. It matches the wide layout
        // ApplyLabelColumns sets below.
        var columns = new Grid { ColumnDefinitions = new("*,16,*,16,1.45*"), Margin = new(0, 8, 0, 0) };
        var setup = new StackPanel { Spacing = 12 };
        setup.Children.Add(Text("Label setup", 18, "#173D2C", FontWeight.SemiBold));
        setup.Children.Add(Field("COMPANY", _labelCompany));
        setup.Children.Add(Field("PRODUCT", _labelProduct));
        setup.Children.Add(Field("PACK / GTIN", _labelPack));
        setup.Children.Add(Field("LABEL TEMPLATE", _template));
        // Lot and pack date share one row, and column 1 is a 12-unit gap, so the date field goes
        // in column 2.
        var lotDate = new Grid { ColumnDefinitions = new("*,12,*") };
        lotDate.Children.Add(Field("LOT / BATCH", _lot));
        var packDate = Field("PACK DATE", _date); Grid.SetColumn(packDate, 2);
        lotDate.Children.Add(packDate);
        setup.Children.Add(lotDate);
        // The preview is generated only on this click, not as fields change.
        var generate = Button("Generate preview", true); generate.Click += (_, _) => GeneratePreview();
        setup.Children.Add(generate);
        setup.Children.Add(_calculated);
        var guide = Button("Template guide"); guide.Click += async (_, _) => await ShowTemplateGuide();
        setup.Children.Add(guide);
        columns.Children.Add(Card(setup));

        var jobDetails = new StackPanel { Spacing = 12 };
        jobDetails.Children.Add(Text("Optional job details", 18, "#173D2C", FontWeight.SemiBold));
        jobDetails.Children.Add(Field("FACILITY / LOCATION", _facility));
        jobDetails.Children.Add(Field("CUSTOMER / DESTINATION", _customer));
        jobDetails.Children.Add(Field("CUSTOMER REFERENCE", _reference));
        jobDetails.Children.Add(_optionalFieldHelp);
        jobDetails.Children.Add(new Border { Height = 1, Background = Brush("#E3EAE4"), Margin = new(0, 2) });
        jobDetails.Children.Add(_labelUpc);
        jobDetails.Children.Add(new Border { Height = 1, Background = Brush("#E3EAE4"), Margin = new(0, 2) });
        jobDetails.Children.Add(_labelQr);
        var jobDetailsCard = Card(jobDetails); Grid.SetColumn(jobDetailsCard, 2); columns.Children.Add(jobDetailsCard);

        var outputStack = new StackPanel { Spacing = 12 };
        outputStack.Children.Add(Text("Preview & print", 18, "#173D2C", FontWeight.SemiBold));
        outputStack.Children.Add(new Border{ Background=Brush("#FFFFFF"),
            BorderBrush=Brush("#DDE5DE"),BorderThickness=new(1),Padding=new(8),Child=_preview});
        outputStack.Children.Add(_previewNote);
        outputStack.Children.Add(_labelLicense);
        // The save-proof button starts disabled, and nothing in this method enables it.
        _saveProof.IsEnabled=false;
        _saveProof.Click+=async(_,_)=>await SaveProofAsync();
        outputStack.Children.Add(_saveProof);
        outputStack.Children.Add(LabelPrinterControls());
        outputStack.Children.Add(new Border { Height = 1, Background = Brush("#E3EAE4"), Margin = new(0, 4) });
        // The queue card's padding is cleared only when it is a Border, so it sits flush inside
        // the preview card's own padding.
        var queueCard = PrintQueueCard(); if (queueCard is Border queueBorder) queueBorder.Padding = new(0);
        outputStack.Children.Add(queueCard);
        outputStack.Children.Add(Text(_workspace.ProductionOutput?"4 × 2 inches · 203 DPI":
            (_workspace.PublicDemo?"4 × 2 inches · 203 DPI · DEMO labels":
                "4 × 2 inches · 203 DPI · Development PDFs are marked."),12,"#77837C"));
        var previewCard = Card(outputStack); Grid.SetColumn(previewCard,4); columns.Children.Add(previewCard);
        c.Children.Add(columns);
        // `wide` starts null and is captured by the local function, so the first call always
        // applies a layout. Calling it right after subscribing sets the layout before any resize
        // happens.
        bool? wide=null; SizeChanged+=(_,_)=>ApplyLabelColumns();ApplyLabelColumns();
        return Scroll(c);
        void ApplyLabelColumns()
        {
            // A width of 0, meaning not yet measured, counts as wide. For example, 1100 is narrow:
            // the preview card moves to row 2 and spans all three remaining columns under the
            // other two cards.
            bool now = Bounds.Width is 0 or >= 1200;
            // Returning when the mode is unchanged avoids rebuilding the definitions on every
            // resize event.
            if (wide == now) return;
            wide = now;
            columns.ColumnDefinitions = new(now ? "*,16,*,16,1.45*" : "*,16,*");
            columns.RowDefinitions = new(now ? "Auto" : "Auto,16,Auto");
            Grid.SetColumn(previewCard, now ? 4 : 0); Grid.SetRow(previewCard, now ? 0 : 2); Grid.SetColumnSpan(previewCard, now ? 1 : 3);
        }
    }
    Control BuildProducts()
    {
        var c=Page("Products & packs","Manage the products and GTINs saved on this Mac.");
        c.Children.Add(Field("COMPANY", _productCompany));
        c.Children.Add(_productCompanyHelp);
        var browse = new Grid { ColumnDefinitions = new("*,22,*"), Margin = new(0,22,0,0) };
        var products = new StackPanel { Spacing = 12 };
        products.Children.Add(Text("Product", 21, "#173D2C", FontWeight.SemiBold));
        products.Children.Add(_products);
        // This runs only if AllowDiscard agrees. The selection is cleared and an empty product
        // loaded while _loading is true, and the flag is reset before focus moves to the name
        // field.
        var newProduct = Button("New product"); newProduct.Click += async (_,_) => { if(await AllowDiscard()){ _loading=true; _products.SelectedItem=null; LoadProduct(null);_loading=false;_name.Focus(); } };
        products.Children.Add(newProduct);
        products.Children.Add(Field("NAME", _name));
        products.Children.Add(Field("COMMODITY", _commodity));
        products.Children.Add(Field("VARIETY", _variety));
        products.Children.Add(Field("BRAND", _brand));
        products.Children.Add(_productActive);
        var saveProduct = Button("Save product", true); saveProduct.Click += (_,_) => SaveProduct();
        products.Children.Add(saveProduct);
        browse.Children.Add(Card(products));
        var packs = new StackPanel { Spacing = 12 };
        packs.Children.Add(Text("Pack / GTIN", 21, "#173D2C", FontWeight.SemiBold));
        packs.Children.Add(_packs);
        // This follows the same pattern as the new-product button, guarded by AllowDiscardPack.
        var newPack = Button("New pack"); newPack.Click += async (_,_) => { if(await AllowDiscardPack()){ _loading=true; _packs.SelectedItem=null; LoadPack(null);_loading=false;_packName.Focus(); } };
        packs.Children.Add(newPack);
        packs.Children.Add(Field("PACK DESCRIPTION", _packName));
        packs.Children.Add(Field("CASE GTIN-14", _gtin));
        var country = new Grid { ColumnDefinitions = new("*,14,*"), Margin = new(0,0,0,0) };
        country.Children.Add(Field("COUNTRY CODE", _country));
        var stateField = Field("STATE / PROVINCE", _state); Grid.SetColumn(stateField, 2);
        country.Children.Add(stateField);
        packs.Children.Add(country);
        packs.Children.Add(Field("PREFERRED LABEL TEMPLATE", _preferredTemplate));
        packs.Children.Add(Field("BASIC CASE IDENTIFIER",_identifier));
        var pluUpcRow=new Grid{ColumnDefinitions=new("*,14,*")};
        var upcField=Field("UPC-A",_upc); Grid.SetColumn(upcField,2);
        // PLU stays in column 0 and UPC-A was placed in column 2, past the 14-unit gap.
        pluUpcRow.Children.Add(Field("PLU",_plu));pluUpcRow.Children.Add(upcField);packs.Children.Add(pluUpcRow);
        packs.Children.Add(Field("ORGANIC DESIGNATION",_organic));
        packs.Children.Add(PackDefaultsEditor());
        packs.Children.Add(_packActive);
        var savePack = Button("Save pack", true); savePack.Click += (_,_) => SavePack();
        packs.Children.Add(savePack);
        var packsCard = Card(packs); Grid.SetColumn(packsCard, 2); browse.Children.Add(packsCard);
        c.Children.Add(browse);
        return Scroll(c);
    }
    /// <summary>
    /// The selected pack may be null, and the rules still resolve a preference. If no listed
    /// template's TemplateId equals the preferred one, the selection becomes null.
    /// </summary>
    void ApplyPreferredLabelTemplate()
    {
        ProductConfiguration? pack = _labelPack.SelectedItem as ProductConfiguration;
        var preference = _workspace.LotPrinting.Rules.ResolvePreferredTemplate(pack);
        _template.SelectedItem = _template.Items.OfType<LabelTemplate>().FirstOrDefault(
            item => item.TemplateId == preference.Template?.TemplateId);
    }
    void ReloadLabels()
    {
        // The current company id is captured before ItemsSource is replaced, so SelectCompany can
        // use it to choose the new selection.
        var previousCompany = ((LicensedCompany?)_labelCompany.SelectedItem)?.CompanyId;
        // The flag stays raised only while the list is swapped, and finally clears it even if
        // loading companies throws.
        _loadingCompanies = true;
        try
        {
            var companies = _workspace.Companies.Companies();
            _labelCompany.ItemsSource = companies;
            _labelCompany.SelectedItem = DevelopmentCompanyService.SelectCompany(
                companies, previousCompany);
            // The picker is locked when there is at most one company, so a single licensed company
            // cannot be changed.
            _labelCompany.IsEnabled = companies.Count > 1;
        }
        finally { _loadingCompanies = false; }
        // Products reload only after the company selection is settled, because the product list is
        // fetched for that company.
        ReloadLabelProducts();
    }
    void ReloadLabelProducts()
    {
        // Clearing the proof key here means any proof made for the old product or pack no longer
        // matches.
        _proofKey = null;
        var productId = (_labelProduct.SelectedItem as Product)?.Id;
        var packId = (_labelPack.SelectedItem as ProductConfiguration)?.Id;
        var productsView = _workspace.Companies.Products(
            (_labelCompany.SelectedItem as LicensedCompany)?.CompanyId);
        _labelProduct.ItemsSource = productsView;
        // The previous product is kept if it is still listed; otherwise the first product is used,
        // or null when the list is empty.
        _labelProduct.SelectedItem = productsView.FirstOrDefault(p => p.Id == productId) ??
            productsView.FirstOrDefault();
        // Packs are filtered by the product just selected, not the old one. With no product
        // selected, each pack's ProductId is compared against null.
        var packs = _workspace.Repository.GetProductConfigurations(false)
            .Where(p=>p.ProductId==(_labelProduct.SelectedItem as Product)?.Id).ToList();
        _labelPack.ItemsSource = packs;
        // The previous pack is restored by id if present, otherwise the first pack is selected.
        _labelPack.SelectedItem = packs.FirstOrDefault(p => p.Id == packId) ?? packs.FirstOrDefault();
        InvalidateProof();
    }
    Control BuildAbout()
    {
        // The version text comes from MacDiagnosticLog.Version, so the about page and the
        // diagnostics show the same value.
        var content=Page("PELDELIN Tag Print","HD Produce Group · Version "+MacDiagnosticLog.Version);
        // The using declaration disposes the resource stream when the method returns. A missing
        // resource yields null, and the logo is simply left out.
        var card=new StackPanel{Spacing=16}; using var logo=typeof(MainWindow).Assembly
            .GetManifestResourceStream("MelteFen.Brand.TELNENEX.png");
        if (logo is not null) card.Children.Add(new Image{Source=new global::Avalonia.Media.Imaging.Bitmap(logo),
            Width=380,Height=300,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left});
        card.Children.Add(Text("Produce traceability labels", 21, "#173D2C", FontWeight.SemiBold));
        card.Children.Add(Text("Create and print Standard PELDELIN, Carton / Pallet and PELDELIN Harmonized " +
            "labels using your saved products, GTINs, lots and pack dates.",15,"#334E40"));
        card.Children.Add(Text("Works offline with a valid customer license. " +
            "For renewals or changes to your company allowance, contact your PELDELIN Tag Print provider.",14,"#53665C"));
        card.Children.Add(Text("Your products, printer settings and print history are stored on this Mac. " +
            "Use Support to save a backup or move your data to another Mac.",14,"#53665C"));
        card.Children.Add(Text("Contact: contact@obtatia.com",15,"#334E40"));
        // The handler swaps the window's content to the stored support page instead of building a
        // new one.
        var support=Button("Open Support"); support.Click+=(_,_)=>
            _content.Content=_supportPage;
        card.Children.Add(support);
        card.Children.Add(Text("End User License Agreement · 1.3.0 · Effective September 19, 2026",14,"#53665C"));
        var readEula=Button("Read license agreement");
        // Errors from reading the agreement are logged and shown in the status bar, so they do not
        // escape this async event handler.
        readEula.Click+=async(_,_)=>{
            try
            {
                await EulaReaderWindow.Read(this,
                    new MacEulaDocumentService(AppContext.BaseDirectory));
            }
            catch(Exception error)
            {
                _workspace.Diagnostics.Error("Application",
                    nameof(MainWindow),error);
                SetStatus(error.Message,true);
            }
        };
        card.Children.Add(readEula);
        content.Children.Add(Card(card));
        return Scroll(content);
    }
}
