using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Data
{
    /// <summary>
    /// The instance holds only the connection string, so one object can serve every interface it
    /// lists. There is no open connection or cache that has to be kept in step between calls.
    /// </summary>
    public sealed class SQLiteApplicationRepository : IApplicationRepository, IDisposable, IStandardsRepository, IValidationPrintEventRepository, IPhysicalValidationEvidenceRepository, ILicensingRepository, IMaintenanceRepository
    {
        /// <summary>
        /// Passed unchanged to every SqliteConnection this class creates. Nothing checks it here,
        /// so a bad string surfaces on the first OpenConnection.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// ReadTemplateProfile depends on this column order. Ordinals 0–5 are identity and
        /// availability, 6–15 feed ReadProvenance and 16–26 feed ReadPolicy, so a column that is
        /// added or moved must be matched there. Callers append their own WHERE or ORDER BY clause
        /// to this text.
        /// </summary>
        private const string TemplateProfileSelect = "SELECT Id,DisplayName,TemplateId,RendererId,RendererVersion,ProductionAvailability,Authority,SourceDate,EvidenceType,EvidenceDescription,SpecStatus,VisualReferenceStatus,ComplianceAuthorityStatus,LastSoftwareValidatedVersion,LastPhysicallyValidatedVersion,Notes,ValidationPolicyId,RequiredDataFields,AllowedDateAis,UpcRequirement,PluRequirement,QrRequirement,SsccRequirement,VoicePickRequirement,StructuredOriginRequirement,MinimumOfficialEvidenceStatus,ValidationPolicyNotes FROM TemplateProfiles";
        /// <summary>
        /// ReadBuyerProfile depends on this order. Ordinals 9 and 10 are the buyer defaults,
        /// provenance starts at 11 and the validation policy at 21; for example
        /// ValidationPolicyNotes sits at 21+10 = 31.
        /// </summary>
        private const string BuyerProfileSelect = "SELECT Id,DisplayName,CustomerKey,TemplateProfileId,RendererId,ProductionAvailability,LockTemplateSelection,LockedTemplateId,AllowSupervisorOverride,DefaultTemplateId,DefaultDateAi,Authority,SourceDate,EvidenceType,EvidenceDescription,SpecStatus,VisualReferenceStatus,ComplianceAuthorityStatus,LastSoftwareValidatedVersion,LastPhysicallyValidatedVersion,Notes,ValidationPolicyId,RequiredDataFields,AllowedDateAis,UpcRequirement,PluRequirement,QrRequirement,SsccRequirement,VoicePickRequirement,StructuredOriginRequirement,MinimumOfficialEvidenceStatus,ValidationPolicyNotes FROM BuyerProfiles";
        /// <summary>
        /// ReadPrintJob reads these 47 columns by ordinal, 0 through 46. ReadPrintJobs rewrites the
        /// exact text ',StoredPdfPayload,' in this string to leave out the PDF bytes, so that
        /// column must keep this spelling and stay between two commas.
        /// </summary>
        private const string PrintJobSelect = "SELECT Id,TimestampUtc,WindowsUser,ProductConfigurationId,ProductName,Commodity,Variety,Brand,PackSize,CountryOfOrigin,Gtin,LotNumber,PackDate,GrowerPacker,VoicePickCode,Quantity,PrinterId,PrinterName,TemplateId,TemplateName,TemplateVersion,Status,IsReprint,OriginalPrintJobId,ReprintReason,ZplPayload,ErrorMessage,OriginCountryCode,OriginSubdivisionCode,PrinterWindowsQueue,PrinterOutputLanguage,PrinterPrintMethod,PrinterPhysicalDpi,PrinterLabelWidthInches,PrinterLabelHeightInches,PrinterDriverName,CustomerDestinationSnapshot,CustomerDestinationSource,AdditionalCustomerReferenceSnapshot,AdditionalCustomerReferenceSource,FacilityLocationSnapshot,FacilityLocationSource,PackWeekSnapshot,PackWeekSource,OutputFormatSnapshot,StoredPdfPayload,StoredPdfSha256 FROM PrintJobs";
        /// <summary>
        /// Shared by the single-event read, the recent-events list and the evidence matching in
        /// RecordPhysicalValidationEvidence. ReadValidationPrintEvent maps its 23 columns by
        /// ordinal.
        /// </summary>
        private const string ValidationPrintEventSelect = "SELECT Id,TimestampUtc,WindowsUser,RendererId,RendererVersion,ValidationSampleId,ValidationSampleName,Quantity,PrinterId,WindowsPrinterName,Dpi,LabelWidthInches,LabelHeightInches,ZplPayload,ZplSha256,PreflightResult,VoicePickAuthorityStatus,ProductionStatus,WindowsSpoolJobId,SubmissionStatus,ErrorMessage,PhysicalConfirmationStatus,Notes FROM ValidationPrintEvents";
        /// <summary>
        /// ReadPhysicalEvidence maps these 36 columns by ordinal. SubmittedUtc, at ordinal 10, is
        /// the only timestamp that is read tolerantly.
        /// </summary>
        private const string PhysicalEvidenceSelect = "SELECT Id,EvidenceKey,ValidationDateUtc,ValidationPrintEventId,EventMatchStatus,RendererId,RendererVersion,ValidationSampleId,ValidationSampleName,ZplSha256,SubmittedUtc,PrinterId,WindowsPrinterName,Dpi,LabelWidthInches,LabelHeightInches,WindowsSpoolJobId,LayoutStatus,Gs1DecodeStatus,ExpectedGs1Value,ScannedGs1Value,UpcExpected,UpcDecodeStatus,ExpectedUpcValue,ScannedUpcValue,PluExpected,ExpectedPluValue,PluVisualStatus,QrExpected,QrObservationStatus,UpcDimensionalStatus,PhysicalVerifierStatus,VoicePickAuthorityStatus,OverallSampleStatus,ProductionStatus,Notes FROM PhysicalValidationEvidence";

        /// <summary>
        /// Only stores the string; no connection is opened until a method runs.
        /// </summary>
        public SQLiteApplicationRepository(string connectionString)
        {
            _connectionString = connectionString;
        }

        private SqliteConnection OpenConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using (var command = new SqliteCommand("PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;", connection)) command.ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Returns products together with their licensed company. When includeInactive is false, a
        /// product appears only if it is active and its company row exists, is active and has not
        /// released its slot. Products with no company therefore show only in the include-inactive
        /// view.
        /// </summary>
        public IList<Product> GetProducts(bool includeInactive)
        {
            var items = new List<Product>();
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
SELECT p.Id,p.Name,p.Commodity,p.Variety,p.Brand,p.Active,p.LicensedCompanyId,
       lc.CompanyName,COALESCE(lc.Active,0),COALESCE(lc.SlotReleased,0)
FROM Products p LEFT JOIN LicensedCompanies lc ON lc.CompanyId=p.LicensedCompanyId
WHERE @IncludeInactive=1 OR (p.Active=1 AND lc.Active=1 AND lc.SlotReleased=0) ORDER BY lc.CompanyName,p.Name;", connection))
            {
                // SQLite has no boolean type, so the flag travels as 1 or 0 and is compared with
                // the literal 1 in the WHERE clause.
                command.Parameters.AddWithValue("@IncludeInactive", includeInactive ? 1 : 0);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns 8 and 9 come from COALESCE. A product whose company row is
                        // absent therefore reads as inactive and unreleased, instead of making
                        // GetInt32 fail on NULL.
                        items.Add(new Product { Id=reader.GetInt64(0), Name=Text(reader,1), Commodity=Text(reader,2), Variety=Text(reader,3), Brand=Text(reader,4), Active=reader.GetInt32(5)==1, LicensedCompanyId=Text(reader,6), LicensedCompanyName=Text(reader,7), LicensedCompanyActive=reader.GetInt32(8)==1, LicensedCompanySlotReleased=reader.GetInt32(9)==1 });
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Returns packs joined to their product and company, ordered by product name and then pack
        /// size. The filtered view needs the pack, its product and its company all active, and the
        /// company slot unreleased. Rows map through ReadConfiguration, which depends on this
        /// column list.
        /// </summary>
        public IList<ProductConfiguration> GetProductConfigurations(bool includeInactive)
        {
            var items = new List<ProductConfiguration>();
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
SELECT pc.Id, pc.ProductId, p.Name, p.Commodity, p.Variety, p.Brand, pc.PackSize, pc.Gtin,
       pc.CountryOfOrigin, pc.GrowerPacker, pc.VoicePickCode, pc.OrganicDesignation, pc.CompanyName,
       pc.LocationText, pc.Customer, pc.FirstSourceText, pc.Upc, pc.Plu, pc.PackWeek,
       pc.TwoDimensionalCodeType, pc.TwoDimensionalCodeData, pc.AdditionalCustomerData, pc.DefaultTemplateId, pc.Active,
       pc.DefaultOriginSubdivisionCode, pc.Grade, pc.BasicCaseIdentifierMode, p.Active,
       p.LicensedCompanyId,lc.CompanyName,COALESCE(lc.Active,0),COALESCE(lc.SlotReleased,0)
FROM ProductConfigurations pc INNER JOIN Products p ON p.Id=pc.ProductId
LEFT JOIN LicensedCompanies lc ON lc.CompanyId=p.LicensedCompanyId
WHERE @IncludeInactive=1 OR (pc.Active=1 AND p.Active=1 AND lc.Active=1 AND lc.SlotReleased=0)
ORDER BY p.Name, pc.PackSize;", connection))
            {
                command.Parameters.AddWithValue("@IncludeInactive", includeInactive ? 1 : 0);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        items.Add(ReadConfiguration(reader));
            }
            return items;
        }

        /// <summary>
        /// Uses the same column list as GetProductConfigurations but no activity filter, so an
        /// inactive pack is still returned by id. An unknown id yields null.
        /// </summary>
        public ProductConfiguration GetProductConfiguration(long id)
        {
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
SELECT pc.Id, pc.ProductId, p.Name, p.Commodity, p.Variety, p.Brand, pc.PackSize, pc.Gtin,
       pc.CountryOfOrigin, pc.GrowerPacker, pc.VoicePickCode, pc.OrganicDesignation, pc.CompanyName,
       pc.LocationText, pc.Customer, pc.FirstSourceText, pc.Upc, pc.Plu, pc.PackWeek,
       pc.TwoDimensionalCodeType, pc.TwoDimensionalCodeData, pc.AdditionalCustomerData, pc.DefaultTemplateId, pc.Active,
       pc.DefaultOriginSubdivisionCode, pc.Grade, pc.BasicCaseIdentifierMode, p.Active,
       p.LicensedCompanyId,lc.CompanyName,COALESCE(lc.Active,0),COALESCE(lc.SlotReleased,0)
FROM ProductConfigurations pc INNER JOIN Products p ON p.Id=pc.ProductId
LEFT JOIN LicensedCompanies lc ON lc.CompanyId=p.LicensedCompanyId WHERE pc.Id=@Id;", connection))
            {
                command.Parameters.AddWithValue("@Id", id);
                using (var reader = command.ExecuteReader()) return reader.Read() ? ReadConfiguration(reader) : null;
            }
        }

        /// <summary>
        /// Inserts when product.Id is 0, otherwise updates, and returns the row id, which is also
        /// written back to product.Id. Checks run in this order: a licensed company id is required,
        /// and an existing product must still exist and cannot switch to a different company. The
        /// company must then exist and, for new or previously unassigned products, be active and
        /// unreleased. Finally, the trimmed, case-insensitive name must not match an inactive
        /// product of the same company.
        /// </summary>
        public long SaveProduct(Product product)
        {
            using (var connection = OpenConnection())
            {
                // Trimmed once, so the immutability comparison, the availability lookup and the
                // stored value all use the same text.
                var selectedCompanyId = (product.LicensedCompanyId ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(selectedCompanyId))
                    throw new InvalidOperationException("Select a licensed company before creating or saving a Product.");
                // Stays null for a new product. For an existing one it holds the stored company,
                // so later checks can tell an unassigned row from a reassignment.
                Product stored = null;
                if (product.Id != 0)
                {
                    using (var existing = new SqliteCommand("SELECT Id,LicensedCompanyId FROM Products WHERE Id=@Id;", connection))
                    {
                        existing.Parameters.AddWithValue("@Id", product.Id);
                        // Only Id and company are read; the other stored fields play no part in
                        // these checks.
                        using (var reader = existing.ExecuteReader()) if (reader.Read()) stored = new Product { Id=reader.GetInt64(0), LicensedCompanyId=Text(reader,1) };
                    }
                    // A nonzero id with no matching row means the product was deleted after the
                    // caller loaded it.
                    if (stored == null) throw new InvalidOperationException("The Product no longer exists.");
                    // The comparison is ordinal, so an id differing only in case counts as a
                    // different company. A stored blank company passes, which lets an unassigned
                    // product receive its first company.
                    if (!string.IsNullOrWhiteSpace(stored.LicensedCompanyId) && !string.Equals(stored.LicensedCompanyId, selectedCompanyId, StringComparison.Ordinal))
                        throw new InvalidOperationException("A Product's licensed company is immutable. Delete and recreate an eligible unused Product instead of moving it between companies.");
                }
                using (var availability = new SqliteCommand("SELECT Active,SlotReleased FROM LicensedCompanies WHERE CompanyId=@Id;", connection))
                {
                    availability.Parameters.AddWithValue("@Id", selectedCompanyId);
                    using (var reader = availability.ExecuteReader())
                    {
                        if (!reader.Read())
                            throw new InvalidOperationException("The selected licensed company no longer exists.");
                        // Availability is enforced only when the product is gaining a company: a
                        // new product, or one whose stored company is blank. An existing product
                        // still saves while its company is inactive or released. Example: product
                        // 7, already on company A that was later deactivated, can still be
                        // renamed, but a new product for A is refused.
                        if ((product.Id == 0 || stored == null || string.IsNullOrWhiteSpace(stored.LicensedCompanyId)) && (reader.GetInt32(0) != 1 || reader.GetInt32(1) == 1))
                            throw new InvalidOperationException("The selected licensed company is not available for new Products.");
                    }
                }
                // Names are matched case-insensitively after trimming both sides, within the same
                // company and excluding this product's own row, so editing a product never
                // collides with itself.
                using (var duplicate = new SqliteCommand(@"SELECT Id,Name,Commodity,Variety,Brand,Active FROM Products
WHERE Id<>@Id AND LicensedCompanyId=@CompanyId AND lower(trim(Name))=lower(trim(@Name)) LIMIT 1;", connection))
                {
                    duplicate.Parameters.AddWithValue("@Id", product.Id);
                    duplicate.Parameters.AddWithValue("@CompanyId", selectedCompanyId);
                    duplicate.Parameters.AddWithValue("@Name", Required(product.Name, "Product name"));
                    using (var reader = duplicate.ExecuteReader())
                    {
                        var existing = reader.Read() ? new Product { Id=reader.GetInt64(0), Name=Text(reader,1), Commodity=Text(reader,2), Variety=Text(reader,3), Brand=Text(reader,4), Active=reader.GetInt32(5)==1 } : null;
                        // Only an inactive match raises here, and the message points the user to
                        // reactivating that row.
                        if (existing != null && !existing.Active) throw new InvalidOperationException("An inactive product with this name already exists. Show inactive products and reactivate it instead of creating a duplicate.");
                    }
                }
                using (var command = connection.CreateCommand())
                {
                    // The INSERT ends with last_insert_rowid() and the UPDATE with SELECT @Id, so
                    // ExecuteScalar below returns the row id on both paths.
                    if (product.Id == 0) command.CommandText = @"INSERT INTO Products(Name, Commodity, Variety, Brand, Active, CreatedUtc, UpdatedUtc,LicensedCompanyId)
VALUES(@Name,@Commodity,@Variety,@Brand,@Active,@Now,@Now,@CompanyId); SELECT last_insert_rowid();";
                    else command.CommandText = @"UPDATE Products SET Name=@Name, Commodity=@Commodity, Variety=@Variety,
Brand=@Brand, Active=@Active, UpdatedUtc=@Now,LicensedCompanyId=COALESCE(LicensedCompanyId,@CompanyId) WHERE Id=@Id; SELECT @Id;";
                    // @Id is bound on both paths; the INSERT text simply does not reference it.
                    command.Parameters.AddWithValue("@Id", product.Id);
                    command.Parameters.AddWithValue("@Name", Required(product.Name, "Product name"));
                    command.Parameters.AddWithValue("@Commodity", Required(product.Commodity, "Commodity"));
                    // Variety is optional, and DbText stores it as NULL when blank. Name,
                    // commodity and brand go through Required and throw when blank.
                    command.Parameters.AddWithValue("@Variety", DbText(product.Variety));
                    command.Parameters.AddWithValue("@Brand", Required(product.Brand, "Brand"));
                    command.Parameters.AddWithValue("@Active", product.Active ? 1 : 0);
                    command.Parameters.AddWithValue("@CompanyId", selectedCompanyId);
                    // Timestamps are stored as round-trip ISO 8601 text that carries the UTC
                    // designator.
                    command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
                    // For an update the scalar is the caller's own id echoed back; for an insert
                    // it is the new rowid. Either way product.Id is overwritten, so the caller's
                    // object matches the database.
                    product.Id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    return product.Id;
                }
            }
        }

        /// <summary>
        /// Validates and normalizes the pack in memory first, changing the GTIN and the 2D code
        /// fields on the passed object even if a later database check throws. It then checks the
        /// parent product and company, the pack's ownership, GTIN uniqueness and duplicate pack
        /// sizes on one connection. Only after all of that does it insert or update, returning the
        /// row id, which is also stored in configuration.Id.
        /// </summary>
        public long SaveProductConfiguration(ProductConfiguration configuration)
        {
            // The GTIN is normalized before the check-digit test, so the normalized form is what
            // gets stored and what the duplicate lookup below compares.
            configuration.Gtin = MasterDataSearchService.NormalizeGtin(configuration.Gtin);
            if (!ValidationService.IsValidGtin14(configuration.Gtin)) throw new ArgumentException("GTIN must be 14 digits with a valid check digit.");
            // UPC is optional; when present, its trimmed form must pass IsValidUpcA. DbText trims
            // it again on write.
            if (!string.IsNullOrWhiteSpace(configuration.Upc) && !ValidationService.IsValidUpcA(configuration.Upc.Trim())) throw new ArgumentException("UPC-A must contain 12 numeric digits with a valid check digit.");
            // A PLU outside the production rule is still accepted when DemoDataPolicy allows a
            // development PLU for this configuration. A blank PLU skips both checks.
            if (!string.IsNullOrWhiteSpace(configuration.Plu) && !ValidationService.IsValidProductionPlu(configuration.Plu) && !DemoDataPolicy.AllowsDevelopmentPlu(configuration)) throw new ArgumentException("PLU must contain exactly 4 or 5 numeric digits. PLU is distinct from UPC-A.");
            // After normalization only three values are accepted: empty for none, CustomQr and
            // GS1DigitalLink. Anything else throws.
            var twoDType = TwoDimensionalCodeTypes.Normalize(configuration.TwoDimensionalCodeType);
            if (twoDType != "" && twoDType != "CustomQr" && twoDType != "GS1DigitalLink") throw new ArgumentException("Select None, GS1 Digital Link, or Custom QR.");
            if (twoDType == "CustomQr" && string.IsNullOrWhiteSpace(configuration.TwoDimensionalCodeData)) throw new ArgumentException("Custom QR requires a manual URL or payload.");
            configuration.TwoDimensionalCodeType = twoDType;
            // Payload data is kept only for CustomQr. Example: switching a pack from CustomQr to
            // GS1DigitalLink clears TwoDimensionalCodeData, so the old URL is not written.
            if (twoDType != "CustomQr") configuration.TwoDimensionalCodeData = null;
            using (var connection = OpenConnection())
            {
                // The LEFT JOIN returns a product whose company row is absent with NULL company
                // columns, and the checks below turn that into an error.
                using (var parent = new SqliteCommand(@"SELECT p.LicensedCompanyId,lc.CompanyName,lc.Active,lc.SlotReleased
FROM Products p LEFT JOIN LicensedCompanies lc ON lc.CompanyId=p.LicensedCompanyId WHERE p.Id=@ProductId;", connection))
                {
                    parent.Parameters.AddWithValue("@ProductId", configuration.ProductId);
                    using (var reader = parent.ExecuteReader())
                    {
                        if (!reader.Read()) throw new InvalidOperationException("Select a valid parent Product.");
                        // A blank company id or name means there is no usable company. This check
                        // also runs before GetInt32 reads columns 2 and 3, which would fail on the
                        // NULLs an absent company row produces.
                        if (string.IsNullOrWhiteSpace(Text(reader,0)) || string.IsNullOrWhiteSpace(Text(reader,1))) throw new InvalidOperationException("The parent Product is not assigned to a licensed company.");
                        // Only new packs need an active, unreleased company. Edits to an existing
                        // pack pass even after its company is deactivated or released.
                        if (configuration.Id==0 && (reader.GetInt32(2)!=1 || reader.GetInt32(3)==1)) throw new InvalidOperationException("The parent Product's licensed company is not available for new Packs.");
                    }
                }
                // For an existing pack, the stored ProductId must equal the incoming one. Example:
                // pack 12, stored under product 3 and submitted with ProductId 4, throws, so a
                // pack cannot move between products or companies.
                if (configuration.Id!=0) using (var storedProduct = new SqliteCommand("SELECT ProductId FROM ProductConfigurations WHERE Id=@Id;", connection))
                {
                    storedProduct.Parameters.AddWithValue("@Id", configuration.Id);
                    var value = storedProduct.ExecuteScalar();
                    // ExecuteScalar returns null when no row matches, so both null and DBNull mean
                    // the pack was deleted.
                    if (value == null || value == System.DBNull.Value) throw new InvalidOperationException("The Pack no longer exists.");
                    if (Convert.ToInt64(value, CultureInfo.InvariantCulture) != configuration.ProductId) throw new InvalidOperationException("A Pack's parent Product and licensed company are immutable. Delete and recreate an eligible unused Pack instead of moving it.");
                }
                // GTIN uniqueness is checked across all products and companies, excluding the
                // pack's own row. The message names the pack that already holds the GTIN.
                using (var duplicate = new SqliteCommand(@"SELECT pc.Id,p.Name,pc.PackSize,lc.CompanyName FROM ProductConfigurations pc
INNER JOIN Products p ON p.Id=pc.ProductId LEFT JOIN LicensedCompanies lc ON lc.CompanyId=p.LicensedCompanyId
WHERE pc.Id<>@Id AND pc.Gtin=@Gtin LIMIT 1;", connection))
                {
                    duplicate.Parameters.AddWithValue("@Id", configuration.Id);
                    duplicate.Parameters.AddWithValue("@Gtin", configuration.Gtin);
                    using (var reader = duplicate.ExecuteReader()) if (reader.Read()) throw new InvalidOperationException("This Case GTIN-14 is already assigned to:\r\n"+Text(reader,1)+" — "+Text(reader,2)+(string.IsNullOrWhiteSpace(Text(reader,3))?string.Empty:"\r\nCompany: "+Text(reader,3))+"\r\n\r\nChoose a different GTIN or edit the existing Pack.");
                }
                ProductConfiguration existing = null;
                // Pack size is compared trimmed and case-insensitively within the same product, so
                // '10 lb' and ' 10 LB ' count as the same size.
                using (var duplicate = new SqliteCommand(@"SELECT pc.Id,pc.Active FROM ProductConfigurations pc
WHERE pc.Id<>@Id AND pc.ProductId=@ProductId AND lower(trim(pc.PackSize))=lower(trim(@PackSize)) LIMIT 1;", connection))
                {
                    duplicate.Parameters.AddWithValue("@Id", configuration.Id);
                    duplicate.Parameters.AddWithValue("@ProductId", configuration.ProductId);
                    duplicate.Parameters.AddWithValue("@PackSize", Required(configuration.PackSize, "Pack / size"));
                    using (var reader = duplicate.ExecuteReader()) if (reader.Read()) existing = new ProductConfiguration { Id=reader.GetInt64(0), Active = reader.GetInt32(1) == 1 };
                }
                // Only an inactive duplicate raises here, and the message directs the user to
                // reactivate it.
                if (existing != null && !existing.Active) throw new InvalidOperationException("This product already has an inactive pack with the same pack / size. Show inactive packs and reactivate it instead of creating a duplicate.");
                using (var command = connection.CreateCommand())
                {
                    // New packs write NULL for GrowerPacker, VoicePickCode, CompanyName,
                    // FirstSourceText and PackWeek. The UPDATE does not list those columns, so an
                    // edit leaves whatever they already hold.
                    if (configuration.Id == 0) command.CommandText = @"INSERT INTO ProductConfigurations(ProductId,PackSize,Gtin,CountryOfOrigin,GrowerPacker,VoicePickCode,OrganicDesignation,CompanyName,LocationText,Customer,FirstSourceText,Upc,Plu,PackWeek,TwoDimensionalCodeType,TwoDimensionalCodeData,AdditionalCustomerData,DefaultTemplateId,Active,CreatedUtc,UpdatedUtc,DefaultOriginSubdivisionCode,Grade,BasicCaseIdentifierMode)
VALUES(@ProductId,@PackSize,@Gtin,@Country,NULL,NULL,@Organic,NULL,@Location,@Customer,NULL,@Upc,@Plu,NULL,@TwoDType,@TwoDData,@Additional,@DefaultTemplate,@Active,@Now,@Now,@OriginSubdivision,@Grade,@BasicCaseIdentifierMode); SELECT last_insert_rowid();";
                    else command.CommandText = @"UPDATE ProductConfigurations SET ProductId=@ProductId,PackSize=@PackSize,Gtin=@Gtin,
 CountryOfOrigin=@Country,OrganicDesignation=@Organic,LocationText=@Location,
 Customer=@Customer,Upc=@Upc,Plu=@Plu,TwoDimensionalCodeType=@TwoDType,
 TwoDimensionalCodeData=@TwoDData,AdditionalCustomerData=@Additional,DefaultTemplateId=@DefaultTemplate,Active=@Active,
 DefaultOriginSubdivisionCode=@OriginSubdivision,Grade=@Grade,BasicCaseIdentifierMode=@BasicCaseIdentifierMode,UpdatedUtc=@Now WHERE Id=@Id; SELECT @Id;";
                    // @Id is bound on both paths; the INSERT ignores it.
                    command.Parameters.AddWithValue("@Id", configuration.Id);
                    command.Parameters.AddWithValue("@ProductId", configuration.ProductId);
                    command.Parameters.AddWithValue("@PackSize", Required(configuration.PackSize, "Pack / size"));
                    command.Parameters.AddWithValue("@Gtin", configuration.Gtin);
                    // Country is the only required text besides pack size. The other text fields
                    // are optional and stored as NULL when blank.
                    command.Parameters.AddWithValue("@Country", Required(configuration.CountryOfOrigin, "Country"));
                    command.Parameters.AddWithValue("@OriginSubdivision", DbText(configuration.DefaultOriginSubdivisionCode));
                    command.Parameters.AddWithValue("@Grade", DbText(configuration.Grade));
                    // Stored as the enum name. ReadConfiguration parses it back and falls back to
                    // Unspecified for unknown text.
                    command.Parameters.AddWithValue("@BasicCaseIdentifierMode", configuration.BasicCaseIdentifierMode.ToString());
                    command.Parameters.AddWithValue("@Organic", DbText(configuration.OrganicDesignation));
                    command.Parameters.AddWithValue("@Location", DbText(configuration.LocationText));
                    command.Parameters.AddWithValue("@Customer", DbText(configuration.Customer));
                    command.Parameters.AddWithValue("@Upc", DbText(configuration.Upc));
                    command.Parameters.AddWithValue("@Plu", DbText(configuration.Plu));
                    command.Parameters.AddWithValue("@TwoDType", DbText(configuration.TwoDimensionalCodeType));
                    command.Parameters.AddWithValue("@TwoDData", DbText(configuration.TwoDimensionalCodeData));
                    command.Parameters.AddWithValue("@Additional", DbText(configuration.AdditionalCustomerData));
                    command.Parameters.AddWithValue("@DefaultTemplate", DbText(configuration.DefaultTemplateId));
                    command.Parameters.AddWithValue("@Active", configuration.Active ? 1 : 0);
                    command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
                    // The trailing SELECT in either statement returns the id, so new and edited
                    // packs are handled the same way here.
                    configuration.Id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    return configuration.Id;
                }
            }
        }

        /// <summary>
        /// Flips the product's Active flag and touches UpdatedUtc; exactly one row must change, so
        /// an unknown id throws. Packs keep their own Active flag, but the filtered pack list also
        /// requires the parent product to be active.
        /// </summary>
        public void SetProductActive(long id, bool active)
        {
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("UPDATE Products SET Active=@Active,UpdatedUtc=@Now WHERE Id=@Id;", connection)){command.Parameters.AddWithValue("@Id",id);command.Parameters.AddWithValue("@Active",active?1:0);command.Parameters.AddWithValue("@Now",DateTime.UtcNow.ToString("o"));if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("The selected product no longer exists.");}
        }
        /// <summary>
        /// Same pattern as SetProductActive, applied to a single pack; the parent product is not
        /// touched.
        /// </summary>
        public void SetProductConfigurationActive(long id, bool active)
        {
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("UPDATE ProductConfigurations SET Active=@Active,UpdatedUtc=@Now WHERE Id=@Id;", connection)){command.Parameters.AddWithValue("@Id",id);command.Parameters.AddWithValue("@Active",active?1:0);command.Parameters.AddWithValue("@Now",DateTime.UtcNow.ToString("o"));if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("The selected pack no longer exists.");}
        }
        /// <summary>
        /// Deletes a product only when it has no pack configurations at all, active or not. The
        /// count and the delete share one transaction.
        /// </summary>
        public void DeleteProduct(long id)
        {
            using (var connection=OpenConnection()) using (var transaction=connection.BeginTransaction())
            {
                long count;
                using (var command=new SqliteCommand("SELECT COUNT(*) FROM ProductConfigurations WHERE ProductId=@Id;", connection, transaction)){command.Parameters.AddWithValue("@Id",id);count=Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);}
                // Throwing inside the using block disposes the uncommitted transaction, so nothing
                // is deleted.
                if (count > 0) throw new InvalidOperationException("This product still has pack configurations. Deactivate the product or delete eligible packs individually. Automatic cascade delete is not supported.");
                // ExecuteNonQuery must report exactly one row; zero means the id did not exist.
                using (var command=new SqliteCommand("DELETE FROM Products WHERE Id=@Id;", connection, transaction)){command.Parameters.AddWithValue("@Id",id);if(command.ExecuteNonQuery()!=1)throw new InvalidOperationException("The selected product no longer exists.");}
                transaction.Commit();
            }
        }

        /// <summary>
        /// Permanent deletion is allowed only for packs that no PrintJobs row references; a pack
        /// with print history must be deactivated instead. The count and the delete run in one
        /// transaction.
        /// </summary>
        public void DeleteProductConfiguration(long id)
        {
            using (var connection = OpenConnection()) using (var transaction = connection.BeginTransaction())
            {
                long history;
                using (var command = new SqliteCommand("SELECT COUNT(*) FROM PrintJobs WHERE ProductConfigurationId=@Id;", connection, transaction)) { command.Parameters.AddWithValue("@Id", id); history = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture); }
                // A single print job referencing the pack is enough to block deletion, whatever
                // that job's status.
                if (history > 0) throw new InvalidOperationException("This pack is referenced by immutable print history and cannot be permanently deleted. Deactivate the pack instead.");
                using (var command = new SqliteCommand("DELETE FROM ProductConfigurations WHERE Id=@Id;", connection, transaction)) { command.Parameters.AddWithValue("@Id", id); if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("The selected pack no longer exists."); }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Lists printers with the default first and the rest by friendly name. Inactive printers
        /// are left out unless includeInactive is true.
        /// </summary>
        public IList<PrinterConfiguration> GetPrinters(bool includeInactive)
        {
            var items = new List<PrinterConfiguration>();
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
SELECT Id,FriendlyName,WindowsPrinterName,PrinterType,Dpi,LabelWidthInches,LabelHeightInches,Active,IsDefault,IpAddress,Port
FROM Printers WHERE @IncludeInactive=1 OR Active=1 ORDER BY IsDefault DESC,FriendlyName;", connection))
            {
                command.Parameters.AddWithValue("@IncludeInactive", includeInactive ? 1 : 0);
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) items.Add(ReadPrinter(reader));
            }
            return items;
        }

        /// <summary>
        /// Returns the printer with this id regardless of its Active flag, or null when none
        /// exists.
        /// </summary>
        public PrinterConfiguration GetPrinter(long id)
        {
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
SELECT Id,FriendlyName,WindowsPrinterName,PrinterType,Dpi,LabelWidthInches,LabelHeightInches,Active,IsDefault,IpAddress,Port
FROM Printers WHERE Id=@Id;", connection))
            {
                command.Parameters.AddWithValue("@Id", id);
                using (var reader = command.ExecuteReader()) return reader.Read() ? ReadPrinter(reader) : null;
            }
        }

        /// <summary>
        /// Inserts when printer.Id is 0, otherwise updates, inside one transaction so that clearing
        /// and setting the default flag commit together. When the saved printer is marked default,
        /// every printer's IsDefault is cleared first and this row then sets its own. When it is
        /// not default, the other rows are left alone.
        /// </summary>
        public long SavePrinter(PrinterConfiguration printer)
        {
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                if (printer.IsDefault)
                {
                    // Clearing every row, this one included, does no harm because the save below
                    // writes this row's flag back as 1.
                    using (var clear = new SqliteCommand("UPDATE Printers SET IsDefault=0;", connection, transaction))
                        clear.ExecuteNonQuery();
                }
                using (var command = connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite refuses to run a command on a connection with a
                    // pending transaction unless the command carries that transaction, so it is
                    // assigned here.
                    command.Transaction = transaction;
                    if (printer.Id == 0) command.CommandText = @"INSERT INTO Printers(FriendlyName,WindowsPrinterName,PrinterType,Dpi,LabelWidthInches,LabelHeightInches,Active,IsDefault,IpAddress,Port,CreatedUtc,UpdatedUtc)
VALUES(@Friendly,@Windows,@Type,@Dpi,@Width,@Height,@Active,@Default,@Ip,@Port,@Now,@Now); SELECT last_insert_rowid();";
                    else command.CommandText = @"UPDATE Printers SET FriendlyName=@Friendly,WindowsPrinterName=@Windows,PrinterType=@Type,Dpi=@Dpi,
LabelWidthInches=@Width,LabelHeightInches=@Height,Active=@Active,IsDefault=@Default,IpAddress=@Ip,Port=@Port,UpdatedUtc=@Now WHERE Id=@Id; SELECT @Id;";
                    command.Parameters.AddWithValue("@Id", printer.Id);
                    command.Parameters.AddWithValue("@Friendly", Required(printer.FriendlyName, "Friendly name"));
                    command.Parameters.AddWithValue("@Windows", Required(printer.WindowsPrinterName, "Windows printer name"));
                    // A blank type defaults to DirectZplWindowsQueue. A given type is trimmed but
                    // not checked against any list.
                    command.Parameters.AddWithValue("@Type", string.IsNullOrWhiteSpace(printer.PrinterType) ? "DirectZplWindowsQueue" : printer.PrinterType.Trim());
                    command.Parameters.AddWithValue("@Dpi", printer.Dpi);
                    command.Parameters.AddWithValue("@Width", printer.LabelWidthInches);
                    command.Parameters.AddWithValue("@Height", printer.LabelHeightInches);
                    command.Parameters.AddWithValue("@Active", printer.Active ? 1 : 0);
                    command.Parameters.AddWithValue("@Default", printer.IsDefault ? 1 : 0);
                    // The IP address is optional and stored as NULL when blank; the port is
                    // written as given.
                    command.Parameters.AddWithValue("@Ip", DbText(printer.IpAddress));
                    command.Parameters.AddWithValue("@Port", printer.Port);
                    command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
                    printer.Id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // An exception before this commit also rolls back the cleared default flags.
                transaction.Commit();
                return printer.Id;
            }
        }

        /// <summary>
        /// A single deletion goes through the batch path, so the same inactive and non-default
        /// checks and the audit entry apply.
        /// </summary>
        public void DeletePrinter(long id)
        {
            DeleteUnusedPrinterProfiles(new[] { id });
        }

        /// <summary>
        /// Previews what PurgePrintHistory would remove for the same cutoff. A null cutoff means
        /// all history; otherwise the scope is jobs stamped before the cutoff plus every reprint
        /// chained to them through OriginalPrintJobId. The caller passes PrintJobCount back to
        /// PurgePrintHistory as the expected count.
        /// </summary>
        public HistoryCleanupImpact GetHistoryCleanupImpact(DateTime? cutoffUtc)
        {
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(HistoryScopeCte() + @"
SELECT COUNT(*),
       COALESCE(SUM(CASE WHEN j.IsReprint=1 THEN 1 ELSE 0 END),0),
       MIN(j.TimestampUtc),MAX(j.TimestampUtc),
       COUNT(DISTINCT CASE WHEN TRIM(COALESCE(j.GrowerPacker,''))<>'' THEN lower(trim(j.GrowerPacker)) END)
FROM PrintJobs j JOIN PurgeScope p ON p.Id=j.Id;", connection))
            {
                AddHistoryScopeParameters(command, cutoffUtc);
                using (var reader = command.ExecuteReader())
                {
                    // An aggregate query without GROUP BY returns one row even when the scope is
                    // empty, so the result of Read is not checked.
                    reader.Read();
                    // An empty scope gives counts of 0: COUNT is 0, and the SUM is wrapped in
                    // COALESCE because SUM over no rows is NULL.
                    var impact = new HistoryCleanupImpact { Scope = cutoffUtc.HasValue ? HistoryCleanupScope.BeforeDate : HistoryCleanupScope.All, CutoffUtc = cutoffUtc, PrintJobCount = reader.GetInt32(0), ReprintCount = reader.GetInt32(1) };
                    // MIN and MAX are NULL for an empty scope, which gives null dates.
                    impact.OldestUtc = reader.IsDBNull(2) ? (DateTime?)null : ParseUtc(Text(reader, 2));
                    impact.NewestUtc = reader.IsDBNull(3) ? (DateTime?)null : ParseUtc(Text(reader, 3));
                    // Counts distinct GrowerPacker values after trimming and lowercasing, skipping
                    // blanks, so 'Packer A' and ' packer a' count once.
                    impact.AffectedCompanyCount = reader.GetInt32(4);
                    return impact;
                }
            }
        }

        /// <summary>
        /// Permanently deletes the scoped jobs in one transaction and returns how many were
        /// removed. The scope is recounted inside the transaction and must equal expectedCount from
        /// the preview; a mismatch or an empty scope throws before anything is deleted. A full
        /// purge also confirms the table is empty, runs a foreign-key check and removes the
        /// PrintJobs counter row in sqlite_sequence. The audit entry, which names only the backup's
        /// file name, is written in the same transaction.
        /// </summary>
        public int PurgePrintHistory(DateTime? cutoffUtc, int expectedCount, string backupPath)
        {
            // A negative expected count could never match a count, so it is rejected as an
            // argument error.
            if (expectedCount < 0) throw new ArgumentOutOfRangeException(nameof(expectedCount));
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                int actualCount;
                using (var count = new SqliteCommand(HistoryScopeCte() + " SELECT COUNT(*) FROM PurgeScope;", connection, transaction))
                {
                    AddHistoryScopeParameters(count, cutoffUtc);
                    actualCount = Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // Guards against history changing between the preview and the confirmation.
                // Example: a full-purge preview showed 120 jobs, another job is printed before the
                // user confirms, the recount is 121, and the call throws without deleting
                // anything.
                if (actualCount != expectedCount)
                    throw new InvalidOperationException("Print History changed after the cleanup preview. Review the updated impact before trying again.");
                if (actualCount == 0)
                    throw new InvalidOperationException("No Print History records match the selected cleanup scope.");

                // The CTE is prepended and its parameters bound again, because a WITH clause
                // belongs only to the single statement it prefixes.
                using (var delete = new SqliteCommand(HistoryScopeCte() + " DELETE FROM PrintJobs WHERE Id IN (SELECT Id FROM PurgeScope);", connection, transaction))
                {
                    AddHistoryScopeParameters(delete, cutoffUtc);
                    delete.ExecuteNonQuery();
                }
                // The extra checks and the counter reset run only for a full purge; a dated purge
                // leaves the id counter untouched.
                if (!cutoffUtc.HasValue)
                {
                    int remaining;
                    using (var count = new SqliteCommand("SELECT COUNT(*) FROM PrintJobs;", connection, transaction))
                        remaining = Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture);
                    // Throwing here also rolls back the delete just made, so history is either
                    // fully cleared or left as it was.
                    if (remaining != 0) throw new InvalidOperationException("Full Print History cleanup did not leave PrintJobs empty; identity numbering was not reset.");
                    using (var fk = new SqliteCommand("PRAGMA foreign_key_check;", connection, transaction))
                    using (var reader = fk.ExecuteReader())
                        if (reader.Read()) throw new InvalidOperationException("Foreign-key validation failed after Print History cleanup; the operation was rolled back.");
                    // Removing the AUTOINCREMENT counter row lets id numbering start again from 1
                    // in the now-empty table.
                    using (var reset = new SqliteCommand("DELETE FROM sqlite_sequence WHERE name='PrintJobs';", connection, transaction))
                        reset.ExecuteNonQuery();
                }
                string eventType = cutoffUtc.HasValue ? "PrintHistoryClearedBeforeDate" : "PrintHistoryCleared";
                string detail = cutoffUtc.HasValue ? " before " + cutoffUtc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : string.Empty;
                // Only the file name of the backup path goes into the audit text, and a null path
                // gives an empty name. The singular 'job' is used when exactly one was removed.
                AddLicensingAudit(connection, transaction, eventType, "Owner permanently removed " + actualCount + " Print History job" + (actualCount == 1 ? string.Empty : "s") + detail + ". Safety backup: " + System.IO.Path.GetFileName(backupPath ?? string.Empty) + ".", DateTime.UtcNow);
                transaction.Commit();
                return actualCount;
            }
        }

        /// <summary>
        /// Lists printer profiles that may be deleted: inactive and not default. LastUsedUtc is the
        /// latest PrintJobs timestamp for the printer, or null if it never printed, and MAX
        /// compares the stored ISO text. OutputLanguage is always reported as ZPL.
        /// </summary>
        public IList<UnusedPrinterProfileInfo> GetUnusedPrinterProfiles()
        {
            var items = new List<UnusedPrinterProfileInfo>();
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
SELECT p.Id,p.FriendlyName,p.WindowsPrinterName,p.Dpi,p.Active,p.IsDefault,MAX(j.TimestampUtc)
FROM Printers p LEFT JOIN PrintJobs j ON j.PrinterId=p.Id
WHERE p.Active=0 AND p.IsDefault=0
GROUP BY p.Id,p.FriendlyName,p.WindowsPrinterName,p.Dpi,p.Active,p.IsDefault
ORDER BY p.FriendlyName;", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    items.Add(new UnusedPrinterProfileInfo { Id=reader.GetInt64(0), PrinterName=Text(reader,1), WindowsQueue=Text(reader,2), OutputLanguage="ZPL", PhysicalDpi=reader.GetInt32(3), Active=reader.GetInt32(4)==1, IsDefault=reader.GetInt32(5)==1, LastUsedUtc=reader.IsDBNull(6)?(DateTime?)null:ParseUtc(Text(reader,6)) });
            }
            return items;
        }

        /// <summary>
        /// Deletes each selected profile in one transaction and returns how many ids were
        /// processed. Ids of zero or less are dropped and duplicates collapsed first; for example,
        /// [3, 3, 0, 7] becomes [3, 7]. Each remaining id must exist, be inactive and not be the
        /// default, or the first failure throws and nothing is deleted. A single audit entry lists
        /// all the names.
        /// </summary>
        public int DeleteUnusedPrinterProfiles(IList<long> printerIds)
        {
            var ids = (printerIds ?? new List<long>()).Where(x => x > 0).Distinct().ToArray();
            if (ids.Length == 0) throw new ArgumentException("Select at least one inactive printer profile to delete.", nameof(printerIds));
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                var names = new List<string>();
                foreach (var id in ids)
                {
                    string name; bool active; bool isDefault;
                    using (var read = new SqliteCommand("SELECT FriendlyName,Active,IsDefault FROM Printers WHERE Id=@Id;", connection, transaction))
                    {
                        read.Parameters.AddWithValue("@Id", id);
                        using (var reader = read.ExecuteReader())
                        {
                            // A missing id aborts the whole batch, including deletions already
                            // made for earlier ids.
                            if (!reader.Read()) throw new InvalidOperationException("Printer Profile " + id + " no longer exists.");
                            name = Text(reader, 0); active = reader.GetInt32(1)==1; isDefault = reader.GetInt32(2)==1;
                        }
                    }
                    // The active check comes before the default check, so an active default
                    // profile reports the deactivation message.
                    if (active) throw new InvalidOperationException("Deactivate printer profile '" + name + "' before permanently deleting it.");
                    if (isDefault) throw new InvalidOperationException("Printer profile '" + name + "' is the application default and cannot be permanently deleted. Select another default first.");
                    using (var delete = new SqliteCommand("DELETE FROM Printers WHERE Id=@Id;", connection, transaction))
                    {
                        delete.Parameters.AddWithValue("@Id", id);
                        if (delete.ExecuteNonQuery() != 1) throw new InvalidOperationException("Printer Profile " + id + " no longer exists.");
                    }
                    // Names are collected in id order for the single audit entry written after the
                    // loop.
                    names.Add(name);
                }
                // The event type is singular or plural depending on the id count.
                string eventType = ids.Length == 1 ? "PrinterProfileDeleted" : "PrinterProfilesDeleted";
                AddLicensingAudit(connection, transaction, eventType, "Owner permanently deleted " + ids.Length + " saved Printer Profile" + (ids.Length == 1 ? string.Empty : "s") + ": " + string.Join(", ", names.ToArray()) + ". Windows printers and historical records were unchanged.", DateTime.UtcNow);
                transaction.Commit();
                return ids.Length;
            }
        }

        /// <summary>
        /// VACUUM rebuilds the database file to give back freed pages, for example after a purge.
        /// It runs outside any transaction because SQLite does not allow VACUUM inside one.
        /// </summary>
        public void ReclaimDatabaseSpace()
        {
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand("VACUUM;", connection))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Lists label templates by row id; inactive ones are included only when includeInactive is
        /// true.
        /// </summary>
        public IList<LabelTemplate> GetLabelTemplates(bool includeInactive)
        {
            var items = new List<LabelTemplate>();
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("SELECT Id,TemplateId,Name,RendererKey,TemplateVersion,Description,IntendedUse,Dpi,WidthDots,HeightDots,Active,RequiresUpc,SupportsQr,SupportsVoicePick,ValidationStatus,SoftwareLayoutQaStatus\nFROM LabelTemplates WHERE @IncludeInactive=1 OR Active=1 ORDER BY Id;", connection))
            {
                command.Parameters.AddWithValue("@IncludeInactive", includeInactive?1:0);
                using (var reader=command.ExecuteReader()) while(reader.Read()) items.Add(ReadTemplate(reader));
            }
            return items;
        }

        /// <summary>
        /// A blank id looks up the standard_peldelin template; any other id is trimmed and matched
        /// exactly. Returns null when no row matches, whether the template is active or not.
        /// </summary>
        public LabelTemplate GetLabelTemplate(string templateId)
        {
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("SELECT Id,TemplateId,Name,RendererKey,TemplateVersion,Description,IntendedUse,Dpi,WidthDots,HeightDots,Active,RequiresUpc,SupportsQr,SupportsVoicePick,ValidationStatus,SoftwareLayoutQaStatus\nFROM LabelTemplates WHERE TemplateId=@Id;", connection))
            {
                command.Parameters.AddWithValue("@Id", string.IsNullOrWhiteSpace(templateId) ? "standard_peldelin" : templateId.Trim());
                using (var reader=command.ExecuteReader()) return reader.Read()?ReadTemplate(reader):null;
            }
        }

        /// <summary>
        /// Returns the mapped template id for the trimmed key. Returns an empty string when the key
        /// is blank or unmapped, or when its mapping is inactive.
        /// </summary>
        public string GetCustomerDefaultTemplateId(string customerKey)
        {
            if (string.IsNullOrWhiteSpace(customerKey)) return string.Empty;
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("SELECT TemplateId FROM CustomerTemplateDefaults WHERE CustomerKey=@Customer AND Active=1;", connection))
            {
                command.Parameters.AddWithValue("@Customer", customerKey.Trim());
                var result=command.ExecuteScalar(); return result==null||result==DBNull.Value?string.Empty:Convert.ToString(result, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Requires both values, confirms the template exists through GetLabelTemplate on a
        /// separate connection, then writes the mapping. INSERT OR REPLACE deletes any row that
        /// conflicts on a uniqueness constraint before inserting, so a remap overwrites instead of
        /// failing. An inactive mapping is stored, but GetCustomerDefaultTemplateId ignores it.
        /// </summary>
        public void SetCustomerDefaultTemplate(string customerKey, string templateId, bool active)
        {
            var customer=Required(customerKey, "Customer key"); var template=Required(templateId, "Template ID");
            // Existence is checked regardless of the template's Active flag.
            if(GetLabelTemplate(template)==null) throw new ArgumentException("Unknown label template ID: "+template);
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("INSERT OR REPLACE INTO CustomerTemplateDefaults(CustomerKey,TemplateId,Active,UpdatedUtc) VALUES(@Customer,@Template,@Active,@Now);", connection))
            {
                command.Parameters.AddWithValue("@Customer", customer); command.Parameters.AddWithValue("@Template", template); command.Parameters.AddWithValue("@Active", active?1:0); command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o")); command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Loads template profiles ordered by display name, then attaches each one's ordered
        /// ProfileEvidence rows. The first reader is disposed before the per-profile evidence
        /// queries run on the same connection.
        /// </summary>
        public IList<TemplateProfile> GetTemplateProfiles()
        {
            var items=new List<TemplateProfile>();
            using (var connection=OpenConnection())
            {
                using (var command=new SqliteCommand(TemplateProfileSelect + " ORDER BY DisplayName;", connection))
                using (var reader=command.ExecuteReader()) while(reader.Read()) items.Add(ReadTemplateProfile(reader));
                foreach(var item in items) LoadEvidence(connection,"Template",item.Id,item.Provenance.EvidenceRecords);
            }
            return items;
        }

        /// <summary>
        /// Looks up the profile for a trimmed template id and attaches its evidence. A blank id or
        /// no match returns null.
        /// </summary>
        public TemplateProfile GetTemplateProfileForTemplate(string templateId)
        {
            if(string.IsNullOrWhiteSpace(templateId)) return null;
            using (var connection=OpenConnection()) using (var command=new SqliteCommand(TemplateProfileSelect + " WHERE TemplateId=@TemplateId;", connection))
            {
                command.Parameters.AddWithValue("@TemplateId", templateId.Trim());
                // The reader is disposed before LoadEvidence issues its own command on this
                // connection.
                TemplateProfile item; using(var reader=command.ExecuteReader()) item=reader.Read()?ReadTemplateProfile(reader):null;
                if(item!=null) LoadEvidence(connection,"Template",item.Id,item.Provenance.EvidenceRecords);
                return item;
            }
        }

        /// <summary>
        /// Loads buyer profiles ordered by display name. For each one it then attaches the evidence
        /// and the key/value defaults from BuyerProfileDefaults, running one query of each kind per
        /// profile.
        /// </summary>
        public IList<BuyerProfile> GetBuyerProfiles()
        {
            var items=new List<BuyerProfile>();
            using (var connection=OpenConnection())
            {
                using (var command=new SqliteCommand(BuyerProfileSelect + " ORDER BY DisplayName;", connection))
                using (var reader=command.ExecuteReader()) while(reader.Read()) items.Add(ReadBuyerProfile(reader));
                foreach(var item in items) { LoadEvidence(connection,"Buyer",item.Id,item.Provenance.EvidenceRecords); LoadBuyerDefaults(connection,item); }
            }
            return items;
        }

        /// <summary>
        /// Returns the profile for the trimmed id with its evidence and defaults attached, or null
        /// for a blank id or no match.
        /// </summary>
        public BuyerProfile GetBuyerProfile(string profileId)
        {
            if(string.IsNullOrWhiteSpace(profileId)) return null;
            using (var connection=OpenConnection()) using (var command=new SqliteCommand(BuyerProfileSelect + " WHERE Id=@Id;", connection))
            {
                command.Parameters.AddWithValue("@Id", profileId.Trim());
                BuyerProfile item; using(var reader=command.ExecuteReader()) item=reader.Read()?ReadBuyerProfile(reader):null;
                if(item!=null) { LoadEvidence(connection,"Buyer",item.Id,item.Provenance.EvidenceRecords); LoadBuyerDefaults(connection,item); }
                return item;
            }
        }

        /// <summary>
        /// Returns the buyer profile id mapped to the trimmed customer key. Returns empty when the
        /// key is blank, unmapped or mapped inactive.
        /// </summary>
        public string GetCustomerBuyerProfileId(string customerKey)
        {
            if(string.IsNullOrWhiteSpace(customerKey)) return string.Empty;
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("SELECT BuyerProfileId FROM CustomerBuyerProfiles WHERE CustomerKey=@Customer AND Active=1;", connection))
            {
                command.Parameters.AddWithValue("@Customer", customerKey.Trim()); var result=command.ExecuteScalar(); return result==null||result==DBNull.Value?string.Empty:Convert.ToString(result, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Same shape as SetCustomerDefaultTemplate. The profile must exist, and GetBuyerProfile
        /// loads it with evidence and defaults just for that check. INSERT OR REPLACE then
        /// overwrites a conflicting mapping.
        /// </summary>
        public void SetCustomerBuyerProfile(string customerKey, string buyerProfileId, bool active)
        {
            var customer=Required(customerKey, "Customer key"); var profile=Required(buyerProfileId, "Buyer profile ID");
            if(GetBuyerProfile(profile)==null) throw new ArgumentException("Unknown buyer profile ID: "+profile);
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("INSERT OR REPLACE INTO CustomerBuyerProfiles(CustomerKey,BuyerProfileId,Active,UpdatedUtc) VALUES(@Customer,@Profile,@Active,@Now);", connection))
            {
                command.Parameters.AddWithValue("@Customer", customer); command.Parameters.AddWithValue("@Profile", profile); command.Parameters.AddWithValue("@Active", active?1:0); command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o")); command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records a job with no extra work in its transaction.
        /// </summary>
        public long AddPrintJob(PrintJob job)
        {
            return AddPrintJob(job, null);
        }

        /// <summary>
        /// Inserts a full snapshot of the print job and returns its new id, which is also written
        /// to job.Id. When a beforeCommit callback is given, it runs on the same connection and
        /// transaction after the insert, so its writes commit or roll back together with the job.
        /// An exception from the callback leaves the transaction uncommitted, and disposal then
        /// rolls the job row back.
        /// </summary>
        public long AddPrintJob(PrintJob job, Action<SqliteConnection, SqliteTransaction> beforeCommit)
        {
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            using (var command = new SqliteCommand(@"
INSERT INTO PrintJobs(TimestampUtc,WindowsUser,ProductConfigurationId,ProductName,Commodity,Variety,Brand,PackSize,CountryOfOrigin,Gtin,LotNumber,PackDate,GrowerPacker,VoicePickCode,Quantity,PrinterId,PrinterName,TemplateId,TemplateName,TemplateVersion,Status,IsReprint,OriginalPrintJobId,ReprintReason,ZplPayload,ErrorMessage,OriginCountryCode,OriginSubdivisionCode,PrinterWindowsQueue,PrinterOutputLanguage,PrinterPrintMethod,PrinterPhysicalDpi,PrinterLabelWidthInches,PrinterLabelHeightInches,PrinterDriverName,CustomerDestinationSnapshot,CustomerDestinationSource,AdditionalCustomerReferenceSnapshot,AdditionalCustomerReferenceSource,FacilityLocationSnapshot,FacilityLocationSource,PackWeekSnapshot,PackWeekSource,OutputFormatSnapshot,StoredPdfPayload,StoredPdfSha256)
VALUES(@Timestamp,@User,@ConfigurationId,@Product,@Commodity,@Variety,@Brand,@Pack,@Country,@Gtin,@Lot,@PackDate,@Packer,@Voice,@Quantity,@PrinterId,@Printer,@TemplateId,@Template,@TemplateVersion,@Status,@IsReprint,@OriginalId,@Reason,@Zpl,@Error,@OriginCountry,@OriginSubdivision,@PrinterQueue,@OutputLanguage,@PrintMethod,@PhysicalDpi,@LabelWidth,@LabelHeight,@Driver,@CustomerDestination,@CustomerDestinationSource,@AdditionalReference,@AdditionalReferenceSource,@FacilityLocation,@FacilityLocationSource,@PackWeekSnapshot,@PackWeekSource,@OutputFormat,@PdfPayload,@PdfSha); SELECT last_insert_rowid();", connection, transaction))
            {
                // Stored in round-trip format; ReadPrintJob parses it back with RoundtripKind.
                command.Parameters.AddWithValue("@Timestamp", job.TimestampUtc.ToString("o"));
                command.Parameters.AddWithValue("@User", job.WindowsUser);
                // Id 0 means no linked pack and is stored as NULL; ReadPrintJob maps NULL back to
                // 0.
                command.Parameters.AddWithValue("@ConfigurationId", job.ProductConfigurationId == 0 ? DBNull.Value : (object)job.ProductConfigurationId);
                command.Parameters.AddWithValue("@Product", job.ProductName);
                command.Parameters.AddWithValue("@Commodity", DbText(job.Commodity));
                command.Parameters.AddWithValue("@Variety", DbText(job.Variety));
                command.Parameters.AddWithValue("@Brand", DbText(job.Brand));
                command.Parameters.AddWithValue("@Pack", DbText(job.PackSize));
                command.Parameters.AddWithValue("@Country", DbText(job.CountryOfOrigin));
                command.Parameters.AddWithValue("@OriginCountry", DbText(job.OriginCountryCode));
                command.Parameters.AddWithValue("@OriginSubdivision", DbText(job.OriginSubdivisionCode));
                command.Parameters.AddWithValue("@PrinterQueue", DbText(job.PrinterWindowsQueue));
                command.Parameters.AddWithValue("@OutputLanguage", DbText(job.PrinterOutputLanguage));
                command.Parameters.AddWithValue("@PrintMethod", DbText(job.PrinterPrintMethod));
                // Missing printer dimensions become NULL rather than 0, so a missing value stays
                // distinguishable on read.
                command.Parameters.AddWithValue("@PhysicalDpi", job.PrinterPhysicalDpi.HasValue ? (object)job.PrinterPhysicalDpi.Value : DBNull.Value);
                command.Parameters.AddWithValue("@LabelWidth", job.PrinterLabelWidthInches.HasValue ? (object)job.PrinterLabelWidthInches.Value : DBNull.Value);
                command.Parameters.AddWithValue("@LabelHeight", job.PrinterLabelHeightInches.HasValue ? (object)job.PrinterLabelHeightInches.Value : DBNull.Value);
                command.Parameters.AddWithValue("@Driver", DbText(job.PrinterDriverName));
                command.Parameters.AddWithValue("@CustomerDestination", DbText(job.CustomerDestinationSnapshot));
                command.Parameters.AddWithValue("@CustomerDestinationSource", DbText(job.CustomerDestinationSource));
                command.Parameters.AddWithValue("@AdditionalReference", DbText(job.AdditionalCustomerReferenceSnapshot));
                command.Parameters.AddWithValue("@AdditionalReferenceSource", DbText(job.AdditionalCustomerReferenceSource));
                command.Parameters.AddWithValue("@FacilityLocation", DbText(job.FacilityLocationSnapshot));
                command.Parameters.AddWithValue("@FacilityLocationSource", DbText(job.FacilityLocationSource));
                command.Parameters.AddWithValue("@PackWeekSnapshot", DbText(job.PackWeekSnapshot));
                command.Parameters.AddWithValue("@PackWeekSource", DbText(job.PackWeekSource));
                command.Parameters.AddWithValue("@OutputFormat", DbText(job.OutputFormatSnapshot));
                // The PDF bytes are stored as given, and a null payload becomes NULL.
                command.Parameters.AddWithValue("@PdfPayload", job.StoredPdfPayload ?? (object)DBNull.Value);
                command.Parameters.AddWithValue("@PdfSha", DbText(job.StoredPdfSha256));
                // GTIN, lot number, product name, printer name and template name are bound without
                // trimming or blank-to-NULL conversion.
                command.Parameters.AddWithValue("@Gtin", job.Gtin);
                command.Parameters.AddWithValue("@Lot", job.LotNumber);
                // Date-only text in yyyy-MM-dd form. ReadPrintJob parses exactly this format, so
                // the two must change together.
                command.Parameters.AddWithValue("@PackDate", job.PackDate.ToString("yyyy-MM-dd"));
                command.Parameters.AddWithValue("@Packer", DbText(job.GrowerPacker));
                command.Parameters.AddWithValue("@Voice", DbText(job.VoicePickCode));
                command.Parameters.AddWithValue("@Quantity", job.Quantity);
                command.Parameters.AddWithValue("@PrinterId", job.PrinterId == 0 ? DBNull.Value : (object)job.PrinterId);
                command.Parameters.AddWithValue("@Printer", job.PrinterName);
                // A blank template id and version fall back to standard_peldelin and "1", so every
                // job row names a template.
                command.Parameters.AddWithValue("@TemplateId", string.IsNullOrWhiteSpace(job.TemplateId) ? "standard_peldelin" : job.TemplateId);
                command.Parameters.AddWithValue("@Template", job.TemplateName);
                command.Parameters.AddWithValue("@TemplateVersion", string.IsNullOrWhiteSpace(job.TemplateVersion) ? "1" : job.TemplateVersion);
                command.Parameters.AddWithValue("@Status", job.Status);
                command.Parameters.AddWithValue("@IsReprint", job.IsReprint ? 1 : 0);
                command.Parameters.AddWithValue("@OriginalId", job.OriginalPrintJobId.HasValue ? (object)job.OriginalPrintJobId.Value : DBNull.Value);
                command.Parameters.AddWithValue("@Reason", DbText(job.ReprintReason));
                // A null payload is stored as an empty string, not NULL.
                command.Parameters.AddWithValue("@Zpl", job.ZplPayload ?? string.Empty);
                command.Parameters.AddWithValue("@Error", DbText(job.ErrorMessage));
                // The id is assigned before the callback runs, so the callback can use job.Id to
                // link related rows.
                job.Id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (beforeCommit != null) beforeCommit(connection, transaction);
                transaction.Commit();
                return job.Id;
            }
        }

        /// <summary>
        /// Changes only Status and ErrorMessage on an existing job. The status must be non-blank,
        /// and a blank error clears the column to NULL. Anything other than exactly one updated row
        /// throws.
        /// </summary>
        public void UpdatePrintJobStatus(long id, string status, string errorMessage)
        {
            using (var connection=OpenConnection()) using (var command=new SqliteCommand("UPDATE PrintJobs SET Status=@Status, ErrorMessage=@Error WHERE Id=@Id;", connection))
            {
                command.Parameters.AddWithValue("@Status", Required(status, "Print status"));
                command.Parameters.AddWithValue("@Error", DbText(errorMessage));
                command.Parameters.AddWithValue("@Id", id);
                if(command.ExecuteNonQuery()!=1) throw new InvalidOperationException("Print job "+id+" was not found while updating its audit status.");
            }
        }

        /// <summary>
        /// Returns the full row including the stored PDF bytes, or null when the id does not exist.
        /// </summary>
        public PrintJob GetPrintJob(long id)
        {
            using (var connection=OpenConnection()) using(var command=new SqliteCommand(PrintJobSelect + " WHERE Id=@Id;", connection))
            {
                command.Parameters.AddWithValue("@Id", id);
                using(var reader=command.ExecuteReader()) return reader.Read()?ReadPrintJob(reader):null;
            }
        }

        /// <summary>
        /// Returns the newest jobs together with their stored PDF payloads; see ReadPrintJobs for
        /// how the row limit is applied.
        /// </summary>
        public System.Collections.Generic.IList<PrintJob> GetRecentPrintJobs(int maximumRows)
        {
            return ReadPrintJobs(maximumRows, true);
        }

        /// <summary>
        /// Returns every job, newest first, with the limit set to int.MaxValue. StoredPdfSha256 is
        /// still read, so callers can see that a PDF exists without loading it.
        /// </summary>
        public System.Collections.Generic.IList<PrintJob> GetPrintJobHeaders()
        {
            // Deliberately avoids selecting StoredPdfPayload.
            return ReadPrintJobs(int.MaxValue, false);
        }

        /// <summary>
        /// Shared reader for both list methods. Without stored output, the select swaps
        /// ',StoredPdfPayload,' for ',NULL AS StoredPdfPayload,', which keeps that column at
        /// ordinal 45 so ReadPrintJob works unchanged and sees NULL there. Rows come newest first,
        /// and Id descending breaks ties between equal timestamps.
        /// </summary>
        private System.Collections.Generic.IList<PrintJob> ReadPrintJobs(int maximumRows, bool includeStoredOutput)
        {
            var items=new System.Collections.Generic.List<PrintJob>();
            using (var connection=OpenConnection()) using(var command=new SqliteCommand((includeStoredOutput?PrintJobSelect:PrintJobSelect.Replace(",StoredPdfPayload,",",NULL AS StoredPdfPayload,"))+" ORDER BY TimestampUtc DESC,Id DESC LIMIT @Limit;", connection))
            {
                // Zero or negative limits become 1, so at least one row is requested. Example:
                // maximumRows 0 returns at most the single newest job.
                command.Parameters.AddWithValue("@Limit", Math.Max(1, maximumRows));
                using(var reader=command.ExecuteReader()) while(reader.Read()) items.Add(ReadPrintJob(reader));
            }
            return items;
        }

        /// <summary>
        /// Validates the event, inserts it and returns the new id, which is also written to
        /// validationEvent.Id. Validation requires a quantity of 1, a ValidationOnly status and all
        /// required text. The insert runs as a single statement without an explicit transaction.
        /// </summary>
        public long AddValidationPrintEvent(ValidationPrintEvent validationEvent)
        {
            if (validationEvent == null) throw new ArgumentNullException(nameof(validationEvent));
            ValidateValidationPrintEvent(validationEvent, false);
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
INSERT INTO ValidationPrintEvents(TimestampUtc,WindowsUser,RendererId,RendererVersion,ValidationSampleId,ValidationSampleName,Quantity,PrinterId,WindowsPrinterName,Dpi,LabelWidthInches,LabelHeightInches,ZplPayload,ZplSha256,PreflightResult,VoicePickAuthorityStatus,ProductionStatus,WindowsSpoolJobId,SubmissionStatus,ErrorMessage,PhysicalConfirmationStatus,Notes)
VALUES(@Timestamp,@User,@Renderer,@RendererVersion,@SampleId,@SampleName,@Quantity,@PrinterId,@Printer,@Dpi,@Width,@Height,@Zpl,@Hash,@Preflight,@Voice,@Production,@JobId,@Submission,@Error,@Physical,@Notes); SELECT last_insert_rowid();", connection))
            {
                AddValidationPrintEventParameters(command, validationEvent);
                validationEvent.Id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                return validationEvent.Id;
            }
        }

        /// <summary>
        /// Overwrites every column of the saved event with the object's current values. The object
        /// must carry a positive Id, and a missing row throws.
        /// </summary>
        public void UpdateValidationPrintEvent(ValidationPrintEvent validationEvent)
        {
            if (validationEvent == null) throw new ArgumentNullException(nameof(validationEvent));
            ValidateValidationPrintEvent(validationEvent, true);
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
UPDATE ValidationPrintEvents SET TimestampUtc=@Timestamp,WindowsUser=@User,RendererId=@Renderer,RendererVersion=@RendererVersion,ValidationSampleId=@SampleId,ValidationSampleName=@SampleName,Quantity=@Quantity,PrinterId=@PrinterId,WindowsPrinterName=@Printer,Dpi=@Dpi,LabelWidthInches=@Width,LabelHeightInches=@Height,ZplPayload=@Zpl,ZplSha256=@Hash,PreflightResult=@Preflight,VoicePickAuthorityStatus=@Voice,ProductionStatus=@Production,WindowsSpoolJobId=@JobId,SubmissionStatus=@Submission,ErrorMessage=@Error,PhysicalConfirmationStatus=@Physical,Notes=@Notes WHERE Id=@Id;", connection))
            {
                AddValidationPrintEventParameters(command, validationEvent);
                // @Id is added after the shared parameters, which do not include it.
                command.Parameters.AddWithValue("@Id", validationEvent.Id);
                if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Validation print event " + validationEvent.Id + " was not found while updating its audit status.");
            }
        }

        public ValidationPrintEvent GetValidationPrintEvent(long id)
        {
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(ValidationPrintEventSelect + " WHERE Id=@Id;", connection))
            {
                command.Parameters.AddWithValue("@Id", id);
                using (var reader = command.ExecuteReader()) return reader.Read() ? ReadValidationPrintEvent(reader) : null;
            }
        }

        /// <summary>
        /// Returns the newest events first, with the limit clamped to the range 1 to 5000. Example:
        /// 0 becomes 1 and 10000 becomes 5000.
        /// </summary>
        public IList<ValidationPrintEvent> GetRecentValidationPrintEvents(int maximumRows)
        {
            var items = new List<ValidationPrintEvent>();
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(ValidationPrintEventSelect + " ORDER BY TimestampUtc DESC LIMIT @Limit;", connection))
            {
                command.Parameters.AddWithValue("@Limit", Math.Max(1, Math.Min(maximumRows, 5000)));
                using (var reader = command.ExecuteReader()) while (reader.Read()) items.Add(ReadValidationPrintEvent(reader));
            }
            return items;
        }

        /// <summary>
        /// Stores or replaces physical evidence by EvidenceKey in one transaction and returns its
        /// id, which is set on evidence.Id after commit. When markMatchedValidationEventPassed is
        /// true, the linked validation event must exist, match the evidence exactly on renderer id,
        /// renderer version and sample id, match the ZPL hash ignoring case, and have status
        /// Submitted. That event is then marked Passed and given a note marker. A failed match
        /// throws before anything is written.
        /// </summary>
        public long RecordPhysicalValidationEvidence(HarmonizedPhysicalValidationEvidence evidence, bool markMatchedValidationEventPassed)
        {
            ValidatePhysicalEvidence(evidence, markMatchedValidationEventPassed);
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                if (markMatchedValidationEventPassed)
                {
                    ValidationPrintEvent matched;
                    using (var select = new SqliteCommand(ValidationPrintEventSelect + " WHERE Id=@Id;", connection, transaction))
                    {
                        // ValidatePhysicalEvidence has already required ValidationPrintEventId
                        // when marking, so .Value holds a value here.
                        select.Parameters.AddWithValue("@Id", evidence.ValidationPrintEventId.Value);
                        using (var reader = select.ExecuteReader()) matched = reader.Read() ? ReadValidationPrintEvent(reader) : null;
                    }
                    if (matched == null) throw new InvalidOperationException("The matched validation event no longer exists.");
                    // The hash comparison ignores case, so upper- and lower-case hex digests of
                    // the same ZPL match. The other fields must match exactly.
                    if (!string.Equals(matched.RendererId, evidence.RendererId, StringComparison.Ordinal) || !string.Equals(matched.RendererVersion, evidence.RendererVersion, StringComparison.Ordinal) || !string.Equals(matched.ValidationSampleId, evidence.ValidationSampleId, StringComparison.Ordinal) || !string.Equals(matched.ZplSha256, evidence.ZplSha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(matched.SubmissionStatus, "Submitted", StringComparison.Ordinal))
                        throw new InvalidOperationException("The selected validation event is not an exact submitted renderer/sample/ZPL match for this evidence.");
                }
                // 0 means no row exists yet for this key and selects the INSERT branch below.
                long id = 0;
                using (var find = new SqliteCommand("SELECT Id FROM PhysicalValidationEvidence WHERE EvidenceKey=@Key;", connection, transaction))
                {
                    // EvidenceKey is the upsert key: recording the same key twice updates the
                    // first row instead of adding a second.
                    find.Parameters.AddWithValue("@Key", Required(evidence.EvidenceKey, "Evidence key"));
                    var existing = find.ExecuteScalar();
                    if (existing != null && existing != DBNull.Value) id = Convert.ToInt64(existing, CultureInfo.InvariantCulture);
                }
                // The UPDATE rewrites every column, EvidenceKey included with its same value, from
                // the same parameters as the INSERT.
                string updateBody = "EvidenceKey=@Key,ValidationDateUtc=@Date,ValidationPrintEventId=@EventId,EventMatchStatus=@Match,RendererId=@Renderer,RendererVersion=@RendererVersion,ValidationSampleId=@SampleId,ValidationSampleName=@SampleName,ZplSha256=@Hash,SubmittedUtc=@SubmittedUtc,PrinterId=@PrinterId,WindowsPrinterName=@Printer,Dpi=@Dpi,LabelWidthInches=@Width,LabelHeightInches=@Height,WindowsSpoolJobId=@SpoolId,LayoutStatus=@Layout,Gs1DecodeStatus=@Gs1Decode,ExpectedGs1Value=@ExpectedGs1,ScannedGs1Value=@ScannedGs1,UpcExpected=@UpcExpected,UpcDecodeStatus=@UpcDecode,ExpectedUpcValue=@ExpectedUpc,ScannedUpcValue=@ScannedUpc,PluExpected=@PluExpected,ExpectedPluValue=@ExpectedPlu,PluVisualStatus=@PluVisual,QrExpected=@QrExpected,QrObservationStatus=@QrObservation,UpcDimensionalStatus=@UpcDimensions,PhysicalVerifierStatus=@Verifier,VoicePickAuthorityStatus=@Voice,OverallSampleStatus=@Overall,ProductionStatus=@Production,Notes=@Notes";
                string sql = id == 0
                    ? @"INSERT INTO PhysicalValidationEvidence(EvidenceKey,ValidationDateUtc,ValidationPrintEventId,EventMatchStatus,RendererId,RendererVersion,ValidationSampleId,ValidationSampleName,ZplSha256,SubmittedUtc,PrinterId,WindowsPrinterName,Dpi,LabelWidthInches,LabelHeightInches,WindowsSpoolJobId,LayoutStatus,Gs1DecodeStatus,ExpectedGs1Value,ScannedGs1Value,UpcExpected,UpcDecodeStatus,ExpectedUpcValue,ScannedUpcValue,PluExpected,ExpectedPluValue,PluVisualStatus,QrExpected,QrObservationStatus,UpcDimensionalStatus,PhysicalVerifierStatus,VoicePickAuthorityStatus,OverallSampleStatus,ProductionStatus,Notes)
VALUES(@Key,@Date,@EventId,@Match,@Renderer,@RendererVersion,@SampleId,@SampleName,@Hash,@SubmittedUtc,@PrinterId,@Printer,@Dpi,@Width,@Height,@SpoolId,@Layout,@Gs1Decode,@ExpectedGs1,@ScannedGs1,@UpcExpected,@UpcDecode,@ExpectedUpc,@ScannedUpc,@PluExpected,@ExpectedPlu,@PluVisual,@QrExpected,@QrObservation,@UpcDimensions,@Verifier,@Voice,@Overall,@Production,@Notes); SELECT last_insert_rowid();"
                    : "UPDATE PhysicalValidationEvidence SET " + updateBody + " WHERE Id=@Id;";
                using (var command = new SqliteCommand(sql, connection, transaction))
                {
                    AddPhysicalEvidenceParameters(command, evidence);
                    // An insert takes the new rowid from the trailing SELECT; an update adds @Id
                    // and must change exactly one row.
                    if (id == 0) id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                    else { command.Parameters.AddWithValue("@Id", id); if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("Physical evidence update failed."); }
                }
                if (markMatchedValidationEventPassed)
                {
                    // The CASE on Notes makes the marker idempotent. Empty notes become the
                    // marker, notes that already contain it stay as they are, and other notes get
                    // it appended after a space. Example: 'checked' becomes 'checked <marker>',
                    // and recording again leaves it unchanged.
                    using (var update = new SqliteCommand("UPDATE ValidationPrintEvents SET PhysicalConfirmationStatus=@Physical,\nNotes=CASE WHEN Notes IS NULL OR trim(Notes)='' THEN @Marker WHEN instr(Notes,@Marker)>0 THEN Notes ELSE Notes||' '||@Marker END WHERE Id=@Id;", connection, transaction))
                    {
                        update.Parameters.AddWithValue("@Physical", "Passed");
                        update.Parameters.AddWithValue("@Marker", "Physical evidence 0.5.1.2 recorded: overall sample PASS; multidimensional details are stored separately.");
                        update.Parameters.AddWithValue("@Id", evidence.ValidationPrintEventId.Value);
                        if (update.ExecuteNonQuery() != 1) throw new InvalidOperationException("The matched validation event could not be marked physically passed.");
                    }
                }
                // evidence.Id is set only after commit, so a failed call leaves the object's Id as
                // it was.
                transaction.Commit();
                evidence.Id = id;
                return id;
            }
        }

        /// <summary>
        /// Returns one evidence row by id, or null.
        /// </summary>
        public HarmonizedPhysicalValidationEvidence GetPhysicalValidationEvidence(long id)
        {
            using (var connection=OpenConnection()) using (var command=new SqliteCommand(PhysicalEvidenceSelect + " WHERE Id=@Id;", connection)) { command.Parameters.AddWithValue("@Id",id); using(var reader=command.ExecuteReader()) return reader.Read()?ReadPhysicalEvidence(reader):null; }
        }

        /// <summary>
        /// Returns the latest evidence for a renderer and sample, by validation date and then id,
        /// or null. Both ids are required and trimmed.
        /// </summary>
        public HarmonizedPhysicalValidationEvidence GetPhysicalValidationEvidence(string rendererId, string sampleId)
        {
            using (var connection=OpenConnection()) using (var command=new SqliteCommand(PhysicalEvidenceSelect + " WHERE RendererId=@Renderer AND ValidationSampleId=@Sample ORDER BY ValidationDateUtc DESC,Id DESC LIMIT 1;", connection)) { command.Parameters.AddWithValue("@Renderer",Required(rendererId,"Renderer ID")); command.Parameters.AddWithValue("@Sample",Required(sampleId,"Validation sample ID")); using(var reader=command.ExecuteReader()) return reader.Read()?ReadPhysicalEvidence(reader):null; }
        }

        /// <summary>
        /// Returns all evidence for one renderer, newest first, or an empty list when there is
        /// none.
        /// </summary>
        public IList<HarmonizedPhysicalValidationEvidence> GetPhysicalValidationEvidence(string rendererId)
        {
            var items=new List<HarmonizedPhysicalValidationEvidence>(); using (var connection=OpenConnection()) using (var command=new SqliteCommand(PhysicalEvidenceSelect + " WHERE RendererId=@Renderer ORDER BY ValidationDateUtc DESC,Id DESC;", connection)) { command.Parameters.AddWithValue("@Renderer",Required(rendererId,"Renderer ID")); using(var reader=command.ExecuteReader()) while(reader.Read()) items.Add(ReadPhysicalEvidence(reader)); }
            return items;
        }

        /// <summary>
        /// Returns defaultValue when the key has no row or the stored value is NULL. A stored empty
        /// string comes back as empty, not as the default.
        /// </summary>
        public string GetSetting(string key, string defaultValue)
        {
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand("SELECT SettingValue FROM Settings WHERE SettingKey=@Key;", connection))
            {
                command.Parameters.AddWithValue("@Key", key);
                object value = command.ExecuteScalar();
                return value == null || value == System.DBNull.Value ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// INSERT OR REPLACE overwrites any row that conflicts on a uniqueness constraint. A null
        /// value is stored as an empty string, so a later GetSetting returns empty rather than its
        /// default.
        /// </summary>
        public void SetSetting(string key, string value)
        {
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand(@"
INSERT OR REPLACE INTO Settings(SettingKey,SettingValue,UpdatedUtc) VALUES(@Key,@Value,@Now);", connection))
            {
                command.Parameters.AddWithValue("@Key", key);
                command.Parameters.AddWithValue("@Value", value ?? string.Empty);
                command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the single credential row with Id 1, or returns null before one has been saved.
        /// The hash and salt come back as byte arrays from BLOB columns.
        /// </summary>
        public OwnerCredential GetOwnerCredential()
        {
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand("SELECT PasswordHash,Salt,Iterations,AlgorithmVersion,CreatedUtc,ModifiedUtc FROM OwnerCredentials WHERE Id=1;", connection))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                return new OwnerCredential { PasswordHash=(byte[])reader[0], Salt=(byte[])reader[1], Iterations=reader.GetInt32(2), AlgorithmVersion=Text(reader,3), CreatedUtc=ParseUtc(Text(reader,4)), ModifiedUtc=ParseUtc(Text(reader,5)) };
            }
        }

        /// <summary>
        /// Writes the credential as row 1 and an audit entry in one transaction, so the credential
        /// changes only if the audit also succeeds. A blank eventType or safeDescription makes
        /// AddLicensingAudit throw, which rolls back the credential write.
        /// </summary>
        public void SaveOwnerCredential(OwnerCredential credential, string eventType, string safeDescription)
        {
            if (credential == null) throw new ArgumentNullException(nameof(credential));
            if (credential.PasswordHash == null || credential.PasswordHash.Length == 0 || credential.Salt == null || credential.Salt.Length == 0)
                throw new ArgumentException("A complete derived Owner credential is required.");
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                using (var command = new SqliteCommand(@"
INSERT OR REPLACE INTO OwnerCredentials(Id,PasswordHash,Salt,Iterations,AlgorithmVersion,CreatedUtc,ModifiedUtc)
VALUES(1,@Hash,@Salt,@Iterations,@Algorithm,@Created,@Modified);", connection, transaction))
                {
                    // Explicit BLOB parameters sized to the array length store the bytes as
                    // binary.
                    command.Parameters.Add("@Hash", SqliteType.Blob, credential.PasswordHash.Length).Value = credential.PasswordHash;
                    command.Parameters.Add("@Salt", SqliteType.Blob, credential.Salt.Length).Value = credential.Salt;
                    command.Parameters.AddWithValue("@Iterations", credential.Iterations);
                    command.Parameters.AddWithValue("@Algorithm", Required(credential.AlgorithmVersion, "Algorithm version"));
                    command.Parameters.AddWithValue("@Created", credential.CreatedUtc.ToString("o"));
                    command.Parameters.AddWithValue("@Modified", credential.ModifiedUtc.ToString("o"));
                    command.ExecuteNonQuery();
                }
                // The audit row takes its own timestamp rather than the credential's ModifiedUtc.
                AddLicensingAudit(connection, transaction, eventType, safeDescription, DateTime.UtcNow);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Reads license row 1 outside any transaction; returns null when that row does not exist.
        /// </summary>
        public LicenseRecord GetLicenseRecord()
        {
            using (var connection = OpenConnection())
                return ReadLicenseRecord(connection, null);
        }

        /// <summary>
        /// Updates license row 1 after a series of checks, writing one audit entry per changed
        /// aspect, all in one transaction. The installation id must equal the stored one, the new
        /// maximum must be at least 1 and not below the number of unreleased companies, and an
        /// expiring term needs a date. High-impact changes also need highImpactConfirmed. Example:
        /// stored maximum 5 with 2 companies in use and a new maximum of 3 passes the usage check,
        /// but it lowers the limit, so it throws unless confirmed.
        /// </summary>
        public void SaveLicenseRecord(LicenseRecord license, bool highImpactConfirmed)
        {
            if (license == null) throw new ArgumentNullException(nameof(license));
            if (license.MaximumCompanyCount < 1) throw new ArgumentOutOfRangeException(nameof(license), "Maximum Licensed Companies must be at least 1.");
            if (license.TermType == LicenseTermType.Expiring && !license.ExpirationDateUtc.HasValue)
                throw new ArgumentException("An expiration date is required for an expiring license.");
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                var current = ReadLicenseRecord(connection, transaction);
                if (current == null) throw new InvalidOperationException("The installation license record is unavailable.");
                if (!string.Equals(current.InstallationId, license.InstallationId, StringComparison.Ordinal))
                    throw new InvalidOperationException("Installation ID is immutable and cannot be changed.");
                // Released slots are not counted, so releasing companies is how usage drops far
                // enough for the limit to be lowered.
                int consumed = CountConsumedCompanies(connection, transaction);
                if (license.MaximumCompanyCount < consumed)
                    throw new InvalidOperationException("The maximum company count cannot be lower than the number of licensed company identities currently assigned.");
                // Only the date part is compared, so a different time on the same day is not a
                // change, but adding or removing a date is.
                bool expirationChanged = current.ExpirationDateUtc.HasValue != license.ExpirationDateUtc.HasValue || (current.ExpirationDateUtc.HasValue && current.ExpirationDateUtc.Value.Date != license.ExpirationDateUtc.Value.Date);
                // && binds tighter than ||, so this is true when any one of these holds:
                // deactivation, a change from perpetual to expiring, a lower maximum, or a changed
                // expiration. Activating, raising the limit or editing notes on their own are not
                // high impact.
                bool highImpact = current.Active && !license.Active || current.TermType == LicenseTermType.Perpetual && license.TermType == LicenseTermType.Expiring || license.MaximumCompanyCount < current.MaximumCompanyCount || expirationChanged;
                if (highImpact && !highImpactConfirmed) throw new InvalidOperationException("This licensing change requires explicit Owner confirmation.");
                DateTime now = DateTime.UtcNow;
                using (var command = new SqliteCommand(@"
UPDATE LicenseRecords SET Active=@Active,LicenseType=@LicenseType,TermType=@TermType,ExpirationDateUtc=@Expiration,
MaximumCompanyCount=@Maximum,ModifiedUtc=@Now,Notes=@Notes WHERE Id=1;", connection, transaction))
                {
                    command.Parameters.AddWithValue("@Active", license.Active ? 1 : 0);
                    command.Parameters.AddWithValue("@LicenseType", license.LicenseType.ToString());
                    command.Parameters.AddWithValue("@TermType", license.TermType.ToString());
                    // Only an expiring term stores a date, cut to midnight of its day. A perpetual
                    // term clears the column even if a date was passed.
                    command.Parameters.AddWithValue("@Expiration", license.TermType == LicenseTermType.Expiring && license.ExpirationDateUtc.HasValue ? (object)license.ExpirationDateUtc.Value.Date.ToString("o") : DBNull.Value);
                    command.Parameters.AddWithValue("@Maximum", license.MaximumCompanyCount);
                    command.Parameters.AddWithValue("@Now", now.ToString("o"));
                    command.Parameters.AddWithValue("@Notes", DbText(license.Notes));
                    if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("The installation license record is unavailable.");
                }
                // All audit rows share one timestamp, and each changed aspect gets its own row, so
                // one save can add up to six entries.
                if (current.Active != license.Active) AddLicensingAudit(connection, transaction, license.Active ? "LicenseActivated" : "LicenseDeactivated", "License " + (license.Active ? "activated" : "deactivated") + ".", now);
                if (current.LicenseType != license.LicenseType) AddLicensingAudit(connection, transaction, "LicenseTypeChanged", "License type changed from " + current.LicenseType + " to " + license.LicenseType + ".", now);
                if (current.TermType != license.TermType) AddLicensingAudit(connection, transaction, "LicenseTermChanged", "License term changed from " + current.TermType + " to " + license.TermType + ".", now);
                if (expirationChanged) AddLicensingAudit(connection, transaction, "LicenseExpirationChanged", "License expiration changed to " + (license.ExpirationDateUtc.HasValue ? license.ExpirationDateUtc.Value.ToString("yyyy-MM-dd") : "not applicable") + ".", now);
                // Notes are compared with null treated as empty, so null against empty is not
                // logged as a change.
                if (!string.Equals(current.Notes ?? string.Empty, license.Notes ?? string.Empty, StringComparison.Ordinal)) AddLicensingAudit(connection, transaction, "LicenseNotesChanged", "Owner license notes updated.", now);
                if (current.MaximumCompanyCount != license.MaximumCompanyCount) AddLicensingAudit(connection, transaction, "MaximumCompaniesChanged", "Maximum Licensed Companies changed from " + current.MaximumCompanyCount + " to " + license.MaximumCompanyCount + ".", now);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns companies ordered by name ignoring case; released identities are included only
        /// when requested.
        /// </summary>
        public IList<LicensedCompany> GetLicensedCompanies(bool includeReleased)
        {
            var items = new List<LicensedCompany>();
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand("SELECT CompanyId,CompanyName,Active,SlotReleased,CreatedUtc,ModifiedUtc,SlotReleasedUtc FROM LicensedCompanies" + (includeReleased ? string.Empty : " WHERE SlotReleased=0") + " ORDER BY CompanyName COLLATE NOCASE;", connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) items.Add(ReadLicensedCompany(reader));
            return items;
        }

        /// <summary>
        /// Unreleased identities, active or inactive, each use one license slot.
        /// </summary>
        public int GetConsumedLicensedCompanyCount()
        {
            using (var connection = OpenConnection())
                return CountConsumedCompanies(connection, null);
        }

        /// <summary>
        /// Creates an active company identity with a new GUID, doing the limit check, the insert
        /// and an audit entry in one transaction. Names must be unique ignoring case across all
        /// identities, released ones included. The limit counts unreleased identities: with a
        /// maximum of 3 and three unreleased companies, even deactivated ones, a fourth is refused
        /// until one is released or the limit is raised.
        /// </summary>
        public LicensedCompany AddLicensedCompany(string companyName)
        {
            string name = Required(companyName, "Company Name");
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // COLLATE NOCASE makes 'Packer A' and 'PACKER A' collide; SQLite's NOCASE folds
                // only ASCII letters.
                using (var duplicate = new SqliteCommand("SELECT COUNT(*) FROM LicensedCompanies WHERE CompanyName=@Name COLLATE NOCASE;", connection, transaction))
                {
                    duplicate.Parameters.AddWithValue("@Name", name);
                    if (Convert.ToInt32(duplicate.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) throw new InvalidOperationException("A licensed company with this name already exists. Rename or reactivate the existing identity instead.");
                }
                var license = ReadLicenseRecord(connection, transaction);
                if (license == null) throw new InvalidOperationException("The installation license record is unavailable.");
                // The limit check runs in the same transaction as the insert that follows.
                if (CountConsumedCompanies(connection, transaction) >= license.MaximumCompanyCount)
                    throw new InvalidOperationException("The maximum licensed-company limit has been reached. An Owner must explicitly release a company slot or raise the limit.");
                // The id uses the hyphenated 'D' GUID format; Products.LicensedCompanyId joins on
                // this value.
                DateTime now = DateTime.UtcNow; string id = Guid.NewGuid().ToString("D");
                using (var command = new SqliteCommand(@"INSERT INTO LicensedCompanies(CompanyId,CompanyName,Active,SlotReleased,CreatedUtc,ModifiedUtc,SlotReleasedUtc)
VALUES(@Id,@Name,1,0,@Now,@Now,NULL);", connection, transaction))
                {
                    command.Parameters.AddWithValue("@Id", id); command.Parameters.AddWithValue("@Name", name); command.Parameters.AddWithValue("@Now", now.ToString("o")); command.ExecuteNonQuery();
                }
                AddLicensingAudit(connection, transaction, "LicensedCompanyAdded", "Licensed company added: " + name + " (" + id + ").", now);
                transaction.Commit();
                // Built from local values rather than reread from the database; SlotReleasedUtc
                // stays null, matching what was written.
                return new LicensedCompany { CompanyId=id, CompanyName=name, Active=true, SlotReleased=false, CreatedUtc=now, ModifiedUtc=now };
            }
        }

        /// <summary>
        /// Renames an identity while keeping its id, so products stay attached. The new name must
        /// not match another identity ignoring case, though changing only the casing of its own
        /// name is allowed. The audit entry records the old and new names.
        /// </summary>
        public void RenameLicensedCompany(string companyId, string companyName)
        {
            string id = Required(companyId, "Company ID"); string name = Required(companyName, "Company Name");
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                var current = ReadLicensedCompany(connection, transaction, id);
                if (current == null) throw new InvalidOperationException("The licensed company identity was not found.");
                using (var duplicate = new SqliteCommand("SELECT COUNT(*) FROM LicensedCompanies WHERE CompanyName=@Name COLLATE NOCASE AND CompanyId<>@Id;", connection, transaction))
                {
                    duplicate.Parameters.AddWithValue("@Name", name); duplicate.Parameters.AddWithValue("@Id", id);
                    if (Convert.ToInt32(duplicate.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) throw new InvalidOperationException("A licensed company with this name already exists.");
                }
                DateTime now = DateTime.UtcNow;
                using (var command = new SqliteCommand("UPDATE LicensedCompanies SET CompanyName=@Name,ModifiedUtc=@Now WHERE CompanyId=@Id;", connection, transaction))
                { command.Parameters.AddWithValue("@Name", name); command.Parameters.AddWithValue("@Now", now.ToString("o")); command.Parameters.AddWithValue("@Id", id); command.ExecuteNonQuery(); }
                AddLicensingAudit(connection, transaction, "LicensedCompanyRenamed", "Licensed company " + id + " renamed from " + current.CompanyName + " to " + name + ".", now);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Changes only the Active flag; the slot stays consumed either way. A released identity
        /// cannot be reactivated, and passing the current value returns without writing or
        /// auditing. Deactivating a company removes its products and packs from the filtered lists,
        /// which require an active company.
        /// </summary>
        public void SetLicensedCompanyActive(string companyId, bool active)
        {
            string id = Required(companyId, "Company ID");
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                var current = ReadLicensedCompany(connection, transaction, id);
                if (current == null) throw new InvalidOperationException("The licensed company identity was not found.");
                if (current.SlotReleased && active) throw new InvalidOperationException("A released company identity cannot be reactivated. Add a new identity if a license slot is available.");
                // Returning here disposes the uncommitted transaction. Nothing was written, so
                // there is nothing to undo.
                if (current.Active == active) return;
                DateTime now = DateTime.UtcNow;
                using (var command = new SqliteCommand("UPDATE LicensedCompanies SET Active=@Active,ModifiedUtc=@Now WHERE CompanyId=@Id;", connection, transaction))
                { command.Parameters.AddWithValue("@Active", active ? 1 : 0); command.Parameters.AddWithValue("@Now", now.ToString("o")); command.Parameters.AddWithValue("@Id", id); command.ExecuteNonQuery(); }
                AddLicensingAudit(connection, transaction, active ? "LicensedCompanyActivated" : "LicensedCompanyDeactivated", "Licensed company " + current.CompanyName + " (" + id + ") " + (active ? "activated" : "deactivated") + "; slot assignment retained.", now);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Permanently releases a company's slot: the identity becomes inactive and released, stops
        /// counting toward the limit, and cannot be turned back on through
        /// SetLicensedCompanyActive. The row is kept for history. Confirmation is required before
        /// any database access.
        /// </summary>
        public void ReleaseLicensedCompanySlot(string companyId, bool releaseConfirmed)
        {
            if (!releaseConfirmed) throw new InvalidOperationException("Explicit Owner confirmation is required to release a licensed-company slot.");
            string id = Required(companyId, "Company ID");
            using (var connection = OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                var current = ReadLicensedCompany(connection, transaction, id);
                if (current == null) throw new InvalidOperationException("The licensed company identity was not found.");
                if (current.SlotReleased) throw new InvalidOperationException("This licensed-company slot has already been released.");
                DateTime now = DateTime.UtcNow;
                // Active is set to 0 together with the release, so a released identity is left
                // inactive, and SetLicensedCompanyActive refuses to turn it back on.
                using (var command = new SqliteCommand("UPDATE LicensedCompanies SET Active=0,SlotReleased=1,SlotReleasedUtc=@Now,ModifiedUtc=@Now WHERE CompanyId=@Id;", connection, transaction))
                { command.Parameters.AddWithValue("@Now", now.ToString("o")); command.Parameters.AddWithValue("@Id", id); command.ExecuteNonQuery(); }
                AddLicensingAudit(connection, transaction, "LicensedCompanySlotReleased", "Owner explicitly released the licensed-company slot for " + current.CompanyName + " (" + id + "); identity retained for audit history.", now);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns entries newest first by Id. Unlike the print and validation lists, a limit below
        /// 1 is rejected rather than clamped.
        /// </summary>
        public IList<LicensingAuditEntry> GetLicensingAudit(int maximumRows)
        {
            if (maximumRows < 1) throw new ArgumentOutOfRangeException(nameof(maximumRows));
            var items = new List<LicensingAuditEntry>();
            using (var connection = OpenConnection())
            using (var command = new SqliteCommand("SELECT Id,TimestampUtc,EventType,Description FROM LicensingAudit ORDER BY Id DESC LIMIT @Limit;", connection))
            {
                command.Parameters.AddWithValue("@Limit", maximumRows);
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) items.Add(new LicensingAuditEntry { Id=reader.GetInt64(0), TimestampUtc=ParseUtc(Text(reader,1)), EventType=Text(reader,2), Description=Text(reader,3) });
            }
            return items;
        }

        /// <summary>
        /// Each method opens and disposes its own connection, so the instance holds nothing to
        /// release here.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Rules shared by insert and update: exactly one label per validation event, and
        /// ProductionStatus 'ValidationOnly', compared ordinally and case-sensitively. Updates also
        /// need a positive saved id.
        /// </summary>
        private static void ValidateValidationPrintEvent(ValidationPrintEvent validationEvent, bool requireSavedId)
        {
            if (requireSavedId && validationEvent.Id <= 0) throw new ArgumentOutOfRangeException(nameof(validationEvent), "A saved validation print event ID is required.");
            if (validationEvent.Quantity != 1) throw new ArgumentException("Validation print audit quantity must be exactly one.");
            if (!string.Equals(validationEvent.ProductionStatus, "ValidationOnly", StringComparison.Ordinal)) throw new ArgumentException("Validation print audit records must remain ValidationOnly.");
        }

        private static void AddValidationPrintEventParameters(SqliteCommand command, ValidationPrintEvent validationEvent)
        {
            command.Parameters.AddWithValue("@Timestamp", validationEvent.TimestampUtc.ToString("o"));
            command.Parameters.AddWithValue("@User", Required(validationEvent.WindowsUser, "Windows user"));
            command.Parameters.AddWithValue("@Renderer", Required(validationEvent.RendererId, "Renderer ID"));
            command.Parameters.AddWithValue("@RendererVersion", Required(validationEvent.RendererVersion, "Renderer version"));
            command.Parameters.AddWithValue("@SampleId", Required(validationEvent.ValidationSampleId, "Validation sample ID"));
            command.Parameters.AddWithValue("@SampleName", Required(validationEvent.ValidationSampleName, "Validation sample name"));
            command.Parameters.AddWithValue("@Quantity", validationEvent.Quantity);
            command.Parameters.AddWithValue("@PrinterId", validationEvent.PrinterId == 0 ? DBNull.Value : (object)validationEvent.PrinterId);
            command.Parameters.AddWithValue("@Printer", Required(validationEvent.WindowsPrinterName, "Windows printer name"));
            command.Parameters.AddWithValue("@Dpi", validationEvent.Dpi);
            command.Parameters.AddWithValue("@Width", validationEvent.LabelWidthInches);
            command.Parameters.AddWithValue("@Height", validationEvent.LabelHeightInches);
            // Checked with IsNullOrEmpty rather than Required, so the payload is bound untrimmed.
            if (string.IsNullOrEmpty(validationEvent.ZplPayload)) throw new ArgumentException("Validation ZPL is required.");
            command.Parameters.AddWithValue("@Zpl", validationEvent.ZplPayload);
            command.Parameters.AddWithValue("@Hash", Required(validationEvent.ZplSha256, "Validation ZPL SHA-256"));
            command.Parameters.AddWithValue("@Preflight", Required(validationEvent.PreflightResult, "Preflight result"));
            command.Parameters.AddWithValue("@Voice", Required(validationEvent.VoicePickAuthorityStatus, "Voice Pick authority status"));
            command.Parameters.AddWithValue("@Production", Required(validationEvent.ProductionStatus, "Production status"));
            command.Parameters.AddWithValue("@JobId", validationEvent.WindowsSpoolJobId.HasValue ? (object)validationEvent.WindowsSpoolJobId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Submission", Required(validationEvent.SubmissionStatus, "Submission status"));
            command.Parameters.AddWithValue("@Error", DbText(validationEvent.ErrorMessage));
            command.Parameters.AddWithValue("@Physical", Required(validationEvent.PhysicalConfirmationStatus, "Physical confirmation status"));
            command.Parameters.AddWithValue("@Notes", DbText(validationEvent.Notes));
        }

        /// <summary>
        /// Marking a linked event passed needs both an event id and the ExactEventMatched status.
        /// Every evidence record must also stay ValidationOnly and carry an overall status other
        /// than NotTested.
        /// </summary>
        private static void ValidatePhysicalEvidence(HarmonizedPhysicalValidationEvidence evidence, bool markMatchedValidationEventPassed)
        {
            if (evidence == null) throw new ArgumentNullException(nameof(evidence));
            if (markMatchedValidationEventPassed && (!evidence.ValidationPrintEventId.HasValue || evidence.EventMatchStatus != PhysicalEvidenceMatchStatus.ExactEventMatched)) throw new ArgumentException("Only an exact linked validation event may be marked passed.");
            if (evidence.ProductionStatus != ProductionAvailabilityStatus.ValidationOnly) throw new ArgumentException("Harmonized physical evidence must remain ValidationOnly.");
            if (evidence.OverallSampleStatus == PhysicalObservationStatus.NotTested) throw new ArgumentException("Physical evidence requires an overall tested status.");
        }

        private static void AddPhysicalEvidenceParameters(SqliteCommand command, HarmonizedPhysicalValidationEvidence evidence)
        {
            command.Parameters.AddWithValue("@Key", Required(evidence.EvidenceKey, "Evidence key"));
            command.Parameters.AddWithValue("@Date", evidence.ValidationDateUtc.ToString("o"));
            command.Parameters.AddWithValue("@EventId", evidence.ValidationPrintEventId.HasValue ? (object)evidence.ValidationPrintEventId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Match", evidence.EventMatchStatus.ToString());
            command.Parameters.AddWithValue("@Renderer", Required(evidence.RendererId, "Renderer ID"));
            command.Parameters.AddWithValue("@RendererVersion", Required(evidence.RendererVersion, "Renderer version"));
            command.Parameters.AddWithValue("@SampleId", Required(evidence.ValidationSampleId, "Validation sample ID"));
            command.Parameters.AddWithValue("@SampleName", Required(evidence.ValidationSampleName, "Validation sample name"));
            command.Parameters.AddWithValue("@Hash", Required(evidence.ZplSha256, "ZPL SHA-256"));
            command.Parameters.AddWithValue("@SubmittedUtc", evidence.SubmittedUtc.HasValue ? (object)evidence.SubmittedUtc.Value.ToString("o") : DBNull.Value);
            command.Parameters.AddWithValue("@PrinterId", evidence.PrinterId.HasValue ? (object)evidence.PrinterId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Printer", DbText(evidence.WindowsPrinterName));
            command.Parameters.AddWithValue("@Dpi", evidence.Dpi);
            command.Parameters.AddWithValue("@Width", evidence.LabelWidthInches);
            command.Parameters.AddWithValue("@Height", evidence.LabelHeightInches);
            command.Parameters.AddWithValue("@SpoolId", evidence.WindowsSpoolJobId.HasValue ? (object)evidence.WindowsSpoolJobId.Value : DBNull.Value);
            command.Parameters.AddWithValue("@Layout", evidence.LayoutStatus.ToString());
            command.Parameters.AddWithValue("@Gs1Decode", evidence.Gs1DecodeStatus.ToString());
            command.Parameters.AddWithValue("@ExpectedGs1", Required(evidence.ExpectedGs1Value, "Expected GS1 value"));
            command.Parameters.AddWithValue("@ScannedGs1", DbText(evidence.ScannedGs1Value));
            command.Parameters.AddWithValue("@UpcExpected", evidence.UpcExpected ? 1 : 0);
            command.Parameters.AddWithValue("@UpcDecode", evidence.UpcDecodeStatus.ToString());
            command.Parameters.AddWithValue("@ExpectedUpc", DbText(evidence.ExpectedUpcValue));
            command.Parameters.AddWithValue("@ScannedUpc", DbText(evidence.ScannedUpcValue));
            command.Parameters.AddWithValue("@PluExpected", evidence.PluExpected ? 1 : 0);
            command.Parameters.AddWithValue("@ExpectedPlu", DbText(evidence.ExpectedPluValue));
            command.Parameters.AddWithValue("@PluVisual", evidence.PluVisualStatus.ToString());
            command.Parameters.AddWithValue("@QrExpected", evidence.QrExpected ? 1 : 0);
            command.Parameters.AddWithValue("@QrObservation", evidence.QrObservationStatus.ToString());
            command.Parameters.AddWithValue("@UpcDimensions", evidence.UpcDimensionalStatus.ToString());
            command.Parameters.AddWithValue("@Verifier", evidence.PhysicalVerifierStatus.ToString());
            command.Parameters.AddWithValue("@Voice", evidence.VoicePickAuthorityStatus.ToString());
            command.Parameters.AddWithValue("@Overall", evidence.OverallSampleStatus.ToString());
            command.Parameters.AddWithValue("@Production", evidence.ProductionStatus.ToString());
            command.Parameters.AddWithValue("@Notes", DbText(evidence.Notes));
        }

        /// <summary>
        /// Maps the 36 evidence columns by ordinal. ValidationDateUtc is parsed strictly and throws
        /// on bad text, while SubmittedUtc falls back to null when absent or unparsable. Each enum
        /// column goes through ParseEnum with its own fallback, so unknown text reads as NotTested,
        /// NotEvaluated, Unresolved, NotAttempted or ValidationOnly.
        /// </summary>
        private static HarmonizedPhysicalValidationEvidence ReadPhysicalEvidence(SqliteDataReader reader)
        {
            // TryParse with RoundtripKind turns a trailing 'Z' into DateTimeKind.Utc.
            DateTime utc; DateTime? submitted = reader.IsDBNull(10) || !DateTime.TryParse(Text(reader,10),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out utc)?(DateTime?)null:utc;
            return new HarmonizedPhysicalValidationEvidence
            {
                Id=reader.GetInt64(0), EvidenceKey=Text(reader,1), ValidationDateUtc=DateTime.Parse(Text(reader,2),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind), ValidationPrintEventId=reader.IsDBNull(3)?(long?)null:reader.GetInt64(3),
                EventMatchStatus=ParseEnum(Text(reader,4),PhysicalEvidenceMatchStatus.NotAttempted), RendererId=Text(reader,5), RendererVersion=Text(reader,6), ValidationSampleId=Text(reader,7),
                ValidationSampleName=Text(reader,8), ZplSha256=Text(reader,9), SubmittedUtc=submitted, PrinterId=reader.IsDBNull(11)?(long?)null:reader.GetInt64(11), WindowsPrinterName=Text(reader,12),
                Dpi=reader.GetInt32(13), LabelWidthInches=Convert.ToDecimal(reader.GetDouble(14),CultureInfo.InvariantCulture), LabelHeightInches=Convert.ToDecimal(reader.GetDouble(15),CultureInfo.InvariantCulture), WindowsSpoolJobId=reader.IsDBNull(16)?(int?)null:reader.GetInt32(16),
                LayoutStatus=ParseEnum(Text(reader,17),PhysicalObservationStatus.NotTested), Gs1DecodeStatus=ParseEnum(Text(reader,18),DecodeValidationStatus.NotTested), ExpectedGs1Value=Text(reader,19), ScannedGs1Value=Text(reader,20), UpcExpected=reader.GetInt32(21)==1,
                UpcDecodeStatus=ParseEnum(Text(reader,22),DecodeValidationStatus.NotTested), ExpectedUpcValue=Text(reader,23), ScannedUpcValue=Text(reader,24), PluExpected=reader.GetInt32(25)==1, ExpectedPluValue=Text(reader,26),
                PluVisualStatus=ParseEnum(Text(reader,27),PhysicalObservationStatus.NotTested), QrExpected=reader.GetInt32(28)==1, QrObservationStatus=ParseEnum(Text(reader,29),PhysicalObservationStatus.NotTested), UpcDimensionalStatus=ParseEnum(Text(reader,30),DimensionalConformanceStatus.NotEvaluated),
                PhysicalVerifierStatus=ParseEnum(Text(reader,31),PhysicalVerifierStatus.NotTested), VoicePickAuthorityStatus=ParseEnum(Text(reader,32),StandardsAuthorityResolutionStatus.Unresolved), OverallSampleStatus=ParseEnum(Text(reader,33),PhysicalObservationStatus.NotTested),
                ProductionStatus=ParseEnum(Text(reader,34),ProductionAvailabilityStatus.ValidationOnly), Notes=Text(reader,35)
            };
        }

        /// <summary>
        /// Reads identity columns 0–5 and hands the same reader to ReadProvenance from ordinal 6
        /// and to ReadPolicy from 16. Unknown availability text falls back to DeferredMetadataOnly.
        /// </summary>
        private static TemplateProfile ReadTemplateProfile(SqliteDataReader reader)
        {
            string id=Text(reader,0), display=Text(reader,1), renderer=Text(reader,3), rendererVersion=Text(reader,4);
            return new TemplateProfile { Id=id, DisplayName=display, TemplateId=Text(reader,2), RendererId=renderer, RendererVersion=rendererVersion, ProductionAvailability=ParseEnum(Text(reader,5),ProductionAvailabilityStatus.DeferredMetadataOnly), Provenance=ReadProvenance(reader,id,display,renderer,rendererVersion,6), ValidationPolicy=ReadPolicy(reader,16) };
        }

        /// <summary>
        /// Buyer profiles have no renderer version column, so provenance gets an empty one.
        /// Provenance starts at ordinal 11 and the policy at 21.
        /// </summary>
        private static BuyerProfile ReadBuyerProfile(SqliteDataReader reader)
        {
            string id=Text(reader,0), display=Text(reader,1), renderer=Text(reader,4);
            var item=new BuyerProfile
            {
                Id=id, DisplayName=display, CustomerKey=Text(reader,2), TemplateProfileId=Text(reader,3), RendererId=renderer, ProductionAvailability=ParseEnum(Text(reader,5),ProductionAvailabilityStatus.DeferredMetadataOnly), LockTemplateSelection=reader.GetInt32(6)==1, LockedTemplateId=Text(reader,7), AllowSupervisorOverride=reader.GetInt32(8)==1, Provenance=ReadProvenance(reader,id,display,renderer,string.Empty,11), ValidationPolicy=ReadPolicy(reader,21)
            };
            item.Defaults.DefaultTemplateId=Text(reader,9);
            // A NULL default date AI leaves the property at its initial value. A number is cast
            // straight to the enum without any range check.
            if (!reader.IsDBNull(10)) item.Defaults.DefaultDateApplicationIdentifier=(Gs1DateApplicationIdentifier)reader.GetInt32(10);
            return item;
        }

        /// <summary>
        /// Reads ten consecutive provenance columns from start: authority, source date, evidence
        /// type, description, three statuses, two validated versions and notes. SourceDate must be
        /// exactly yyyy-MM-dd; other text or NULL gives null.
        /// </summary>
        private static TemplateProvenance ReadProvenance(SqliteDataReader reader, string id, string display, string renderer, string rendererVersion, int start)
        {
            DateTime parsed; DateTime? date=null; if(!reader.IsDBNull(start+1)&&DateTime.TryParseExact(Text(reader,start+1),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)) date=parsed;
            return new TemplateProvenance{Id=id,DisplayName=display,RendererId=renderer,RendererVersion=rendererVersion,Authority=Text(reader,start),SourceDate=date,EvidenceType=ParseEnum(Text(reader,start+2),EvidenceType.Unverified),EvidenceDescription=Text(reader,start+3),SpecStatus=ParseEnum(Text(reader,start+4),SpecificationStatus.Unverified),VisualReferenceStatus=ParseEnum(Text(reader,start+5),VisualReferenceStatus.None),ComplianceAuthorityStatus=ParseEnum(Text(reader,start+6),ComplianceAuthorityStatus.DeferredPendingSpecification),LastSoftwareValidatedVersion=Text(reader,start+7),LastPhysicallyValidatedVersion=Text(reader,start+8),Notes=Text(reader,start+9)};
        }

        /// <summary>
        /// Reads eleven policy columns from start: the id, two comma lists, six requirement levels,
        /// the minimum evidence status and notes. Unknown requirement text becomes Unspecified, and
        /// an unknown minimum becomes LegacyUnverified.
        /// </summary>
        private static ValidationPolicy ReadPolicy(SqliteDataReader reader, int start)
        {
            var item=new ValidationPolicy{Id=Text(reader,start),UpcRequirement=ParseEnum(Text(reader,start+3),RequirementLevel.Unspecified),PluRequirement=ParseEnum(Text(reader,start+4),RequirementLevel.Unspecified),QrRequirement=ParseEnum(Text(reader,start+5),RequirementLevel.Unspecified),SsccRequirement=ParseEnum(Text(reader,start+6),RequirementLevel.Unspecified),VoicePickRequirement=ParseEnum(Text(reader,start+7),RequirementLevel.Unspecified),StructuredOriginRequirement=ParseEnum(Text(reader,start+8),RequirementLevel.Unspecified),MinimumEvidenceStatusToCallOfficial=ParseEnum(Text(reader,start+9),ComplianceAuthorityStatus.LegacyUnverified),Notes=Text(reader,start+10)};
            // An unrecognized field name is not dropped: ParseEnum's fallback adds CaseGtin14 in
            // its place.
            foreach(var field in Split(Text(reader,start+1))) item.RequiredDataFields.Add(ParseEnum(field,RequiredDataField.CaseGtin14));
            // Non-numeric entries are skipped, and numeric ones are cast to the enum without
            // checking that a member is defined. Example: '13, x' adds only the value 13.
            foreach(var ai in Split(Text(reader,start+2))) { int parsed; if(int.TryParse(ai,NumberStyles.Integer,CultureInfo.InvariantCulture,out parsed)) item.AllowedDateApplicationIdentifiers.Add((Gs1DateApplicationIdentifier)parsed); }
            return item;
        }

        /// <summary>
        /// Appends the ordered evidence rows for one profile kind ('Template' or 'Buyer') and id to
        /// target, the list owned by the profile's provenance. It runs on the caller's connection
        /// without a transaction.
        /// </summary>
        private static void LoadEvidence(SqliteConnection connection, string kind, string profileId, IList<ProvenanceEvidence> target)
        {
            using (var command=new SqliteCommand("SELECT Authority,SourceDate,EvidenceType,Description FROM ProfileEvidence WHERE ProfileKind=@Kind AND ProfileId=@Id ORDER BY Sequence;", connection))
            {
                command.Parameters.AddWithValue("@Kind",kind); command.Parameters.AddWithValue("@Id",profileId);
                using(var reader=command.ExecuteReader()) while(reader.Read()) { DateTime parsed; DateTime? date=reader.IsDBNull(1)||!DateTime.TryParseExact(Text(reader,1),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)?(DateTime?)null:parsed; target.Add(new ProvenanceEvidence{Authority=Text(reader,0),SourceDate=date,EvidenceType=ParseEnum(Text(reader,2),EvidenceType.Unverified),Description=Text(reader,3)}); }
            }
        }

        /// <summary>
        /// Copies each key and value into profile.Defaults.Fields through the indexer, so a
        /// repeated key overwrites the earlier value instead of throwing.
        /// </summary>
        private static void LoadBuyerDefaults(SqliteConnection connection, BuyerProfile profile)
        {
            using (var command=new SqliteCommand("SELECT FieldKey,FieldValue FROM BuyerProfileDefaults WHERE ProfileId=@Id ORDER BY FieldKey;", connection)) { command.Parameters.AddWithValue("@Id",profile.Id); using(var reader=command.ExecuteReader()) while(reader.Read()) profile.Defaults.Fields[Text(reader,0)]=Text(reader,1); }
        }

        /// <summary>
        /// Splits on commas, drops zero-length pieces and trims the rest. Whitespace-only pieces
        /// survive as empty strings: 'a, ,b' gives 'a', '' and 'b'. Blank input gives an empty
        /// list.
        /// </summary>
        private static IList<string> Split(string value)
        {
            return string.IsNullOrWhiteSpace(value)?new List<string>():value.Split(new[]{','},StringSplitOptions.RemoveEmptyEntries).Select(x=>x.Trim()).ToList();
        }

        /// <summary>
        /// Parses case-insensitively and returns fallback for blank or unknown text. Enum.TryParse
        /// also accepts numeric text, so '5' parses to the value 5 whether or not a member has that
        /// value.
        /// </summary>
        private static T ParseEnum<T>(string value, T fallback) where T : struct
        {
            T parsed; return string.IsNullOrWhiteSpace(value)||!Enum.TryParse(value,true,out parsed)?fallback:parsed;
        }

        /// <summary>
        /// Ordinals follow the shared configuration SELECT: 27 is the parent product's Active flag
        /// and 28–31 are the company columns. Ordinals 30 and 31 come from COALESCE, so an absent
        /// company reads as inactive and unreleased.
        /// </summary>
        private static ProductConfiguration ReadConfiguration(SqliteDataReader reader)
        {
            return new ProductConfiguration { Id=reader.GetInt64(0), ProductId=reader.GetInt64(1), ProductName=Text(reader,2), Commodity=Text(reader,3), Variety=Text(reader,4), Brand=Text(reader,5), PackSize=Text(reader,6), Gtin=Text(reader,7), CountryOfOrigin=Text(reader,8), GrowerPacker=Text(reader,9), VoicePickCode=Text(reader,10), OrganicDesignation=Text(reader,11), CompanyName=Text(reader,12), LocationText=Text(reader,13), Customer=Text(reader,14), FirstSourceText=Text(reader,15), Upc=Text(reader,16), Plu=Text(reader,17), PackWeek=Text(reader,18), TwoDimensionalCodeType=Text(reader,19), TwoDimensionalCodeData=Text(reader,20), AdditionalCustomerData=Text(reader,21), DefaultTemplateId=Text(reader,22), Active=reader.GetInt32(23)==1, DefaultOriginSubdivisionCode=Text(reader,24), Grade=Text(reader,25), BasicCaseIdentifierMode=ParseEnum(Text(reader,26),BasicCaseIdentifierMode.Unspecified), ParentProductActive=reader.GetInt32(27)==1, LicensedCompanyId=Text(reader,28), LicensedCompanyName=Text(reader,29), LicensedCompanyActive=reader.GetInt32(30)==1, LicensedCompanySlotReleased=reader.GetInt32(31)==1 };
        }

        /// <summary>
        /// Dimensions are stored as REAL and converted through double to decimal, so they pass
        /// through binary floating point on the way back.
        /// </summary>
        private static PrinterConfiguration ReadPrinter(SqliteDataReader reader)
        {
            return new PrinterConfiguration
            {
                Id=reader.GetInt64(0), FriendlyName=Text(reader,1), WindowsPrinterName=Text(reader,2), PrinterType=Text(reader,3),
                Dpi=reader.GetInt32(4), LabelWidthInches=Convert.ToDecimal(reader.GetDouble(5), CultureInfo.InvariantCulture),
                LabelHeightInches=Convert.ToDecimal(reader.GetDouble(6), CultureInfo.InvariantCulture), Active=reader.GetInt32(7)==1,
                IsDefault=reader.GetInt32(8)==1, IpAddress=Text(reader,9), Port=reader.GetInt32(10)
            };
        }

        /// <summary>
        /// Maps the 47 PrintJobSelect columns. NULL foreign keys become 0 for no pack or printer,
        /// and null for no original job. PackDate is parsed exactly as yyyy-MM-dd and TimestampUtc
        /// with RoundtripKind. OutputFormatSnapshot and StoredPdfSha256 stay null when NULL, unlike
        /// the Text columns, which become empty.
        /// </summary>
        private static PrintJob ReadPrintJob(SqliteDataReader reader)
        {
            return new PrintJob
            {
                Id=reader.GetInt64(0), TimestampUtc=DateTime.Parse(Text(reader,1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                WindowsUser=Text(reader,2), ProductConfigurationId=reader.IsDBNull(3)?0:reader.GetInt64(3), ProductName=Text(reader,4),
                Commodity=Text(reader,5), Variety=Text(reader,6), Brand=Text(reader,7), PackSize=Text(reader,8), CountryOfOrigin=Text(reader,9),
                Gtin=Text(reader,10), LotNumber=Text(reader,11), PackDate=DateTime.ParseExact(Text(reader,12),"yyyy-MM-dd",CultureInfo.InvariantCulture),
                GrowerPacker=Text(reader,13), VoicePickCode=Text(reader,14), Quantity=reader.GetInt32(15), PrinterId=reader.IsDBNull(16)?0:reader.GetInt64(16),
                PrinterName=Text(reader,17), TemplateId=Text(reader,18), TemplateName=Text(reader,19), TemplateVersion=Text(reader,20), Status=Text(reader,21), IsReprint=reader.GetInt32(22)==1,
                OriginalPrintJobId=reader.IsDBNull(23)?(long?)null:reader.GetInt64(23), ReprintReason=Text(reader,24),
                ZplPayload=Text(reader,25), ErrorMessage=Text(reader,26),
                OriginCountryCode=Text(reader,27), OriginSubdivisionCode=Text(reader,28), PrinterWindowsQueue=Text(reader,29),
                PrinterOutputLanguage=Text(reader,30), PrinterPrintMethod=Text(reader,31),
                PrinterPhysicalDpi=reader.IsDBNull(32)?(int?)null:reader.GetInt32(32),
                PrinterLabelWidthInches=reader.IsDBNull(33)?(decimal?)null:Convert.ToDecimal(reader.GetDouble(33), CultureInfo.InvariantCulture),
                PrinterLabelHeightInches=reader.IsDBNull(34)?(decimal?)null:Convert.ToDecimal(reader.GetDouble(34), CultureInfo.InvariantCulture),
                PrinterDriverName=Text(reader,35), CustomerDestinationSnapshot=Text(reader,36), CustomerDestinationSource=Text(reader,37),
                AdditionalCustomerReferenceSnapshot=Text(reader,38), AdditionalCustomerReferenceSource=Text(reader,39),
                FacilityLocationSnapshot=Text(reader,40), FacilityLocationSource=Text(reader,41), PackWeekSnapshot=Text(reader,42), PackWeekSource=Text(reader,43),
                OutputFormatSnapshot=reader.IsDBNull(44)?null:reader.GetString(44),
                StoredPdfPayload=reader.IsDBNull(45)?null:(byte[])reader.GetValue(45),
                StoredPdfSha256=reader.IsDBNull(46)?null:reader.GetString(46)
            };
        }

        /// <summary>
        /// Maps the 23 validation event columns. Statuses stay plain strings here, unlike the enums
        /// used for physical evidence.
        /// </summary>
        private static ValidationPrintEvent ReadValidationPrintEvent(SqliteDataReader reader)
        {
            return new ValidationPrintEvent
            {
                Id=reader.GetInt64(0), TimestampUtc=DateTime.Parse(Text(reader,1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), WindowsUser=Text(reader,2),
                RendererId=Text(reader,3), RendererVersion=Text(reader,4), ValidationSampleId=Text(reader,5), ValidationSampleName=Text(reader,6), Quantity=reader.GetInt32(7),
                PrinterId=reader.IsDBNull(8)?0:reader.GetInt64(8), WindowsPrinterName=Text(reader,9), Dpi=reader.GetInt32(10),
                LabelWidthInches=Convert.ToDecimal(reader.GetDouble(11), CultureInfo.InvariantCulture), LabelHeightInches=Convert.ToDecimal(reader.GetDouble(12), CultureInfo.InvariantCulture),
                ZplPayload=Text(reader,13), ZplSha256=Text(reader,14), PreflightResult=Text(reader,15), VoicePickAuthorityStatus=Text(reader,16),
                ProductionStatus=Text(reader,17), WindowsSpoolJobId=reader.IsDBNull(18)?(int?)null:reader.GetInt32(18), SubmissionStatus=Text(reader,19),
                ErrorMessage=Text(reader,20), PhysicalConfirmationStatus=Text(reader,21), Notes=Text(reader,22)
            };
        }

        /// <summary>
        /// Maps the 16 label template columns; the four capability flags count as true only when 1.
        /// </summary>
        private static LabelTemplate ReadTemplate(SqliteDataReader reader)
        {
            return new LabelTemplate
            {
                Id=reader.GetInt64(0), TemplateId=Text(reader,1), Name=Text(reader,2), RendererKey=Text(reader,3), TemplateVersion=Text(reader,4),
                Description=Text(reader,5), IntendedUse=Text(reader,6), Dpi=reader.GetInt32(7), WidthDots=reader.GetInt32(8), HeightDots=reader.GetInt32(9),
                Active=reader.GetInt32(10)==1, RequiresUpc=reader.GetInt32(11)==1, SupportsQr=reader.GetInt32(12)==1, SupportsVoicePick=reader.GetInt32(13)==1,
                ValidationStatus=Text(reader,14), SoftwareLayoutQaStatus=Text(reader,15)
            };
        }

        /// <summary>
        /// NULL reads as an empty string, the reverse of DbText's blank-to-NULL on write, so
        /// optional text never comes back null.
        /// </summary>
        private static string Text(SqliteDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal);
        }

        /// <summary>
        /// Parses round-trip text with RoundtripKind, which keeps the kind carried by the string,
        /// so values written with 'o' from UTC times come back as UTC. Unparsable text, including
        /// the empty string Text returns for NULL, throws FormatException.
        /// </summary>
        private static DateTime ParseUtc(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        /// <summary>
        /// Reads license row 1 on the given connection and transaction, so callers inside a
        /// transaction see their own state. Unknown type or term text falls back to Evaluation and
        /// Expiring.
        /// </summary>
        private static LicenseRecord ReadLicenseRecord(SqliteConnection connection, SqliteTransaction transaction)
        {
            using (var command = new SqliteCommand("SELECT Active,LicenseType,TermType,ExpirationDateUtc,MaximumCompanyCount,InstallationId,CreatedUtc,ModifiedUtc,Notes FROM LicenseRecords WHERE Id=1;", connection, transaction))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read()) return null;
                return new LicenseRecord
                {
                    Active=reader.GetInt32(0)==1, LicenseType=ParseEnum(Text(reader,1),LicenseType.Evaluation), TermType=ParseEnum(Text(reader,2),LicenseTermType.Expiring),
                    ExpirationDateUtc=reader.IsDBNull(3)?(DateTime?)null:ParseUtc(Text(reader,3)), MaximumCompanyCount=reader.GetInt32(4),
                    InstallationId=Text(reader,5), CreatedUtc=ParseUtc(Text(reader,6)), ModifiedUtc=ParseUtc(Text(reader,7)), Notes=Text(reader,8)
                };
            }
        }

        /// <summary>
        /// Counts unreleased identities, active or inactive; this is the usage compared against
        /// MaximumCompanyCount.
        /// </summary>
        private static int CountConsumedCompanies(SqliteConnection connection, SqliteTransaction transaction)
        {
            using (var command = new SqliteCommand("SELECT COUNT(*) FROM LicensedCompanies WHERE SlotReleased=0;", connection, transaction))
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks up one identity by exact id within the caller's transaction; returns null when
        /// there is none.
        /// </summary>
        private static LicensedCompany ReadLicensedCompany(SqliteConnection connection, SqliteTransaction transaction, string id)
        {
            using (var command = new SqliteCommand("SELECT CompanyId,CompanyName,Active,SlotReleased,CreatedUtc,ModifiedUtc,SlotReleasedUtc FROM LicensedCompanies WHERE CompanyId=@Id;", connection, transaction))
            {
                command.Parameters.AddWithValue("@Id", id);
                using (var reader = command.ExecuteReader()) return reader.Read() ? ReadLicensedCompany(reader) : null;
            }
        }

        /// <summary>
        /// SlotReleasedUtc is the only nullable timestamp; the created and modified times must
        /// parse.
        /// </summary>
        private static LicensedCompany ReadLicensedCompany(SqliteDataReader reader)
        {
            return new LicensedCompany { CompanyId=Text(reader,0), CompanyName=Text(reader,1), Active=reader.GetInt32(2)==1, SlotReleased=reader.GetInt32(3)==1, CreatedUtc=ParseUtc(Text(reader,4)), ModifiedUtc=ParseUtc(Text(reader,5)), SlotReleasedUtc=reader.IsDBNull(6)?(DateTime?)null:ParseUtc(Text(reader,6)) };
        }

        /// <summary>
        /// Appends one audit row on the caller's connection and transaction, so it commits or rolls
        /// back with the change it describes. A blank type or description throws.
        /// </summary>
        private static void AddLicensingAudit(SqliteConnection connection, SqliteTransaction transaction, string eventType, string description, DateTime timestampUtc)
        {
            using (var command = new SqliteCommand("INSERT INTO LicensingAudit(TimestampUtc,EventType,Description) VALUES(@Now,@Type,@Description);", connection, transaction))
            {
                command.Parameters.AddWithValue("@Now", timestampUtc.ToString("o"));
                command.Parameters.AddWithValue("@Type", Required(eventType, "Audit event type"));
                command.Parameters.AddWithValue("@Description", Required(description, "Audit description"));
                command.ExecuteNonQuery();
            }
        }

        private static string HistoryScopeCte()
        {
            return @"WITH RECURSIVE PurgeScope(Id) AS (
SELECT Id FROM PrintJobs WHERE @All=1 OR TimestampUtc<@Cutoff
UNION
SELECT child.Id FROM PrintJobs child JOIN PurgeScope parent ON child.OriginalPrintJobId=parent.Id
) ";
        }

        private static void AddHistoryScopeParameters(SqliteCommand command, DateTime? cutoffUtc)
        {
            command.Parameters.AddWithValue("@All", cutoffUtc.HasValue?0:1);
            command.Parameters.AddWithValue("@Cutoff", cutoffUtc.HasValue?(object)cutoffUtc.Value.ToUniversalTime().ToString("o"):DBNull.Value);
        }

        /// <summary>
        /// Blank or whitespace becomes NULL and anything else is trimmed. It is returned as object
        /// so it can go straight into AddWithValue.
        /// </summary>
        private static object DbText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? (object)DBNull.Value : value.Trim();
        }

        /// <summary>
        /// Rejects null, empty or whitespace with an ArgumentException naming the field, and
        /// returns the trimmed value.
        /// </summary>
        private static string Required(string value, string name)
        {
            if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(name + " is required.");
            return value.Trim();
        }
    }
}
