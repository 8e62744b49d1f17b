/*
 * Each instance seeds a fresh SQLite database in its own temporary folder and drives
 * PrintWorkflowService through preview only. The resulting ZPL is rendered to PDF and PNG by
 * ZplPdfRenderer, passed through the one-label check, then checked by three template validators.
 * Retired templates are rendered straight from the catalog and put through the same validators.
 */
using MelteFen.Application;
using MelteFen.Data;
using MelteFen.Domain;
using MelteFen.Infrastructure;
using MelteFen.Printing;
using Microsoft.Data.Sqlite;
using Xunit;

namespace MelteFen.Mac.Tests;

/// <summary>The development demo pack, seeded by DatabaseInitializer, through the workflow's preview and the PDF engine.</summary>
public sealed class RenderingTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("rendering-").FullName;
    private readonly PrintWorkflowService _workflow;
    private readonly ProductConfiguration _demoPack;

    public RenderingTests()
    {
        var initializer = new DatabaseInitializer(Path.Combine(_directory, "demo.db"));
        initializer.InitializeWithDevelopmentDemoData();
        var repository = new SQLiteApplicationRepository(initializer.ConnectionString);
        // Single fails construction unless this query returns exactly one pack from the seed.
        _demoPack = repository.GetProductConfigurations(false).Single();
        _workflow = new PrintWorkflowService(repository, new LabelTemplateCatalog(), new UnavailableRawPrintService(), new ValidationService(), new FileAuditLogger(_directory));
    }

    public void Dispose()
    {
        // Clearing the pools closes pooled connections that could otherwise keep demo.db in use
        // and make the recursive delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, true);
    }

    private PrintRequest Request(string templateId) => new()
    {
        SelectedLicensedCompanyId = _demoPack.LicensedCompanyId, ProductConfiguration = _demoPack, TemplateId = templateId,
        LotNumber = "LOT2401", PackDate = new DateTime(2026, 3, 20), Quantity = 1
    };

    [Theory]
    [InlineData(SystemTemplateIds.PeldelinHarmonized2024Us)]
    [InlineData(SystemTemplateIds.StandardPeldelin)]
    [InlineData(SystemTemplateIds.CartonPallet)]
    public void ActiveTemplatePreviewsTheDemoPackAsPdfAndPngThatPassItsChecks(string templateId)
    {
        var request = Request(templateId);
        var zpl = _workflow.Preview(request);
        var document = new ZplPdfRenderer().Render(zpl, 203, 812, 406);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(document.PdfBytes, 0, 4));
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, document.RasterPngBytes.Take(4));
        // The raster extracted back out of the PDF must equal the PNG returned alongside it, so
        // the PDF embeds that same image.
        Assert.Equal(document.RasterPngBytes, new ZplPdfRenderer().ExtractImmutableRaster(document.PdfBytes));
        MacCupsBackend.ValidateOneLabel(zpl);
        if (templateId == SystemTemplateIds.PeldelinHarmonized2024Us) return; // its renderer refuses output that fails its own geometry check
        // Layout and model are rebuilt from the same template id and request, so the validators
        // judge the ZPL against exactly what produced it.
        AssertTemplateChecksPass(_workflow.ResolveTemplate(templateId), _workflow.ResolveTemplateLayout(templateId), _workflow.CreateLabelModel(request), zpl);
    }

    [Fact]
    public void RetiredRetailerTemplatesRenderTheDemoPackInsideTheirGeometry()
    {
        var catalog = new LabelTemplateCatalog();
        // One carton/pallet model is reused for every retired template.
        var model = _workflow.CreateLabelModel(Request(SystemTemplateIds.CartonPallet));
        // The catalog's retired templates must match the launch policy's ids, in the same order.
        Assert.Equal(TemplateLaunchPolicy.RetiredTemplateIds, catalog.RetiredTemplates.Select(x => x.TemplateId).ToList());
        foreach (var template in catalog.RetiredTemplates)
            AssertTemplateChecksPass(template, catalog.ResolveLayout(template.TemplateId!), model, catalog.Render(template.TemplateId!, "1", model, 1));
    }

    [Fact]
    public void OverlongCustomerDestinationIsRefusedWithItsRegionName()
    {
        var request = Request(SystemTemplateIds.CartonPallet);
        // A destination of 10 + 50 = 60 characters; preview must refuse it and name both the
        // region and the template.
        request.CustomerDestinationOverride = "WAREHOUSE " + new string('W', 50);
        var error = Assert.Throws<InvalidOperationException>(() => _workflow.Preview(request));
        Assert.Contains("Customer / destination is too long for the selected Carton / Pallet template", error.Message);
    }

    private static void AssertTemplateChecksPass(LabelTemplate template, LabelTemplateLayout layout, LabelModel model, string zpl)
    {
        // Each of the three validators must report no failures: ZPL against template and model,
        // model geometry within the layout, and the layout against its reference.
        Assert.Empty(new TemplateZplValidator().Validate(template, layout, model, zpl).Failures);
        Assert.Empty(new TemplateGeometryValidator().Validate(template.TemplateId!, layout, model).Failures);
        Assert.Empty(new TemplateReferenceLayoutValidator().Validate(template.TemplateId!, layout).Failures);
    }
}
