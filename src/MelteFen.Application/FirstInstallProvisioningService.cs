/*
 * Creates a new SQLite database at first install and fills it from three tab-separated files in
 * the provisioning directory: a key/value metadata file, a products table and a packs table.
 * Provision refuses to run when the database file already exists. It reads and checks all input
 * before creating anything, then initializes the schema and confirms that the key tables are
 * empty. It then inserts one licensed company, its products and their packs in a single
 * transaction. Pack rows find their product through a ProductKey-to-rowid map built while products
 * are inserted. A failure after the schema is created deletes the new database file and its -wal
 * and -shm companions, then rethrows.
 */
using MelteFen.Data;
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace MelteFen.Application;

/// <summary>
/// Imports the reviewed Licensed Company baseline while the database is being
/// created by release installation. It is not an operator data-import path.
/// </summary>
public sealed class FirstInstallProvisioningService
{
    /// <summary>
    /// ReadAndValidate resolves these names under the provisioning directory; all three files must
    /// exist.
    /// </summary>
    public const string InfoFileName = "PROVISIONING_INFO.tsv";
    public const string ProductsFileName = "PRODUCTS.tsv";
    public const string PacksFileName = "PACKS.tsv";

    private readonly string _databasePath;
    private readonly string _provisioningDirectory;

    public FirstInstallProvisioningService(string databasePath, string provisioningDirectory)
    {
        // Both paths are made absolute once, so the existence check, the initializer and the
        // cleanup after a failure all use the same full path.
        _databasePath = Path.GetFullPath(databasePath ?? string.Empty);
        _provisioningDirectory = Path.GetFullPath(provisioningDirectory ?? string.Empty);
    }

    public FirstInstallProvisioningResult Provision()
    {
        // This check runs before any input is read, so an existing installation is never opened,
        // changed or deleted by this method.
        if (File.Exists(_databasePath))
            throw new InvalidOperationException(
                "First-install provisioning refused because a PELDELIN Tag Print database already exists: " + _databasePath);

        // All parsing and cross-row checks finish before the database is created, so bad input
        // leaves no file behind.
        var input = ReadAndValidate();
        // This is set only after Initialize returns, and the catch block deletes files only when
        // it is set.
        var createdDatabase = false;

        try
        {
            // A hyphenated GUID becomes the company's id, and every inserted product is stamped
            // with it.
            var licensedCompanyId = Guid.NewGuid().ToString("D");
            var initializer = new DatabaseInitializer(_databasePath, null);
            initializer.Initialize();
            createdDatabase = true;

            using var connection = new SqliteConnection(initializer.ConnectionString);
            connection.Open();
            // The emptiness check runs on the fresh schema before the transaction, so a target
            // that already holds rows in any checked table stops the import before anything is
            // written.
            EnsureCleanTarget(connection);

            // Every insert below shares this transaction, so the company, products and packs
            // commit together or not at all.
            using var transaction = connection.BeginTransaction();
            using (var license = new SqliteCommand(
                @"INSERT INTO LicensedCompanies(CompanyId,CompanyName,Active,SlotReleased,CreatedUtc,ModifiedUtc)
VALUES(@Id,@Name,1,0,@Now,@Now);", connection, transaction))
            {
                license.Parameters.AddWithValue("@Id", licensedCompanyId);
                license.Parameters.AddWithValue("@Name", input.LicensedCompanyName);
                // Timestamps use the round-trip "o" format, and the same value fills both the
                // created and modified columns.
                license.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
                license.ExecuteNonQuery();
            }

            // Keys compare case-insensitively, the same way ValidateInput checks uniqueness, so
            // "P1" and "p1" are one key and Add cannot meet a duplicate that validation let
            // through.
            var productIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (var product in input.Products)
            {
                // The INSERT and SELECT last_insert_rowid() run as one command, so ExecuteScalar
                // returns the new product's rowid for the key map.
                using var command = new SqliteCommand(
                    @"INSERT INTO Products(Name,Commodity,Variety,Brand,Active,CreatedUtc,UpdatedUtc,LicensedCompanyId)
VALUES(@Name,@Commodity,@Variety,@Brand,@Active,@Now,@Now,@CompanyId); SELECT last_insert_rowid();",
                    connection, transaction);
                command.Parameters.AddWithValue("@Name", product.Name);
                command.Parameters.AddWithValue("@Commodity", product.Commodity);
                // A blank variety is stored as NULL, not as an empty string.
                command.Parameters.AddWithValue("@Variety", DbText(product.Variety));
                command.Parameters.AddWithValue("@Brand", product.Brand);
                command.Parameters.AddWithValue("@CompanyId", licensedCompanyId);
                command.Parameters.AddWithValue("@Active", product.Active ? 1 : 0);
                command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
                productIds.Add(product.ProductKey,
                    Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture));
            }

            foreach (var pack in input.Packs)
            {
                using var command = new SqliteCommand(
                    @"INSERT INTO ProductConfigurations(ProductId,PackSize,Gtin,CountryOfOrigin,GrowerPacker,VoicePickCode,OrganicDesignation,CompanyName,LocationText,Customer,FirstSourceText,Upc,Plu,PackWeek,TwoDimensionalCodeType,TwoDimensionalCodeData,AdditionalCustomerData,DefaultTemplateId,Active,CreatedUtc,UpdatedUtc,DefaultOriginSubdivisionCode,Grade,BasicCaseIdentifierMode)
VALUES(@ProductId,@PackSize,@Gtin,@Country,NULL,NULL,@Organic,@Company,@Location,NULL,NULL,@Upc,@Plu,NULL,NULL,NULL,NULL,@DefaultTemplate,@Active,@Now,@Now,@Subdivision,@Grade,@Mode);",
                    connection, transaction);
                // This lookup cannot miss, because ValidateInput has already rejected any pack
                // whose ProductKey is not a product key.
                command.Parameters.AddWithValue("@ProductId", productIds[pack.ProductKey]);
                command.Parameters.AddWithValue("@PackSize", pack.PackSize);
                command.Parameters.AddWithValue("@Gtin", pack.Gtin);
                // A blank country is stored as empty text rather than NULL, unlike the columns
                // that go through DbText.
                command.Parameters.AddWithValue("@Country", pack.CountryOfOrigin ?? string.Empty);
                command.Parameters.AddWithValue("@Subdivision", DbText(pack.OriginSubdivision));
                command.Parameters.AddWithValue("@Organic", DbText(pack.OrganicDesignation));
                // This source designates the case packer. It is deliberately
                // not stored as a Product Owner name on Consumer labels.
                command.Parameters.AddWithValue("@Company", DBNull.Value);
                command.Parameters.AddWithValue("@Location", DbText(pack.Location));
                command.Parameters.AddWithValue("@Upc", DbText(pack.Upc));
                command.Parameters.AddWithValue("@Plu", DbText(pack.Plu));
                command.Parameters.AddWithValue("@DefaultTemplate", DbText(pack.DefaultTemplateId));
                command.Parameters.AddWithValue("@Grade", DbText(pack.Grade));
                // The mode is stored as the exact text that validation accepted: Unspecified, Plu
                // or Upc.
                command.Parameters.AddWithValue("@Mode", pack.BasicIdentifierMode);
                command.Parameters.AddWithValue("@Active", pack.Active ? 1 : 0);
                command.Parameters.AddWithValue("@Now", DateTime.UtcNow.ToString("o"));
                command.ExecuteNonQuery();
            }

            // Disposing an uncommitted transaction rolls it back, so an exception before this line
            // leaves no imported rows.
            transaction.Commit();

            // The counts come from the parsed input, which matches the inserted rows because every
            // product and pack row is inserted exactly once.
            return new FirstInstallProvisioningResult
            {
                DatabasePath = _databasePath,
                ProductsInserted = input.Products.Count,
                PacksInserted = input.Packs.Count,
                InactiveProducts = input.Products.Count(x => !x.Active),
                InactivePacks = input.Packs.Count(x => !x.Active),
                SourceRowsAccountedFor = input.SourceRowsTotal,
                LicensedCompanyId = licensedCompanyId,
                LicensedCompanyName = input.LicensedCompanyName
            };
        }
        catch
        {
            // Cleanup runs only for a database this call created, and the original exception is
            // then rethrown unchanged.
            if (createdDatabase)
                DeleteNewDatabaseFiles();
            throw;
        }
    }

    /// <summary>
    /// Requires FormatVersion to equal "1" and DeploymentProfile to be non-blank. It parses every
    /// product and pack row into typed records, throwing InvalidDataException at the first missing
    /// or malformed field, and then runs the cross-row checks.
    /// </summary>
    private ProvisioningInput ReadAndValidate()
    {
        if (!Directory.Exists(_provisioningDirectory))
            throw new DirectoryNotFoundException("Provisioning directory was not found: " + _provisioningDirectory);

        var info = ReadKeyValues(Path.Combine(_provisioningDirectory, InfoFileName));
        // The comparison is ordinal and exact, so "1.0" or " 1" is rejected.
        RequireValue(info, "FormatVersion", "1");
        Required(info, "DeploymentProfile");
        var productRows = ReadTable(Path.Combine(_provisioningDirectory, ProductsFileName));
        var packRows = ReadTable(Path.Combine(_provisioningDirectory, PacksFileName));

        // SourceRowsTotal must be at least 1, and the company name must be non-blank.
        var input = new ProvisioningInput
        {
            SourceRowsTotal = ParsePositive(info, "SourceRowsTotal"),
            LicensedCompanyName = Required(info, "LicensedCompanyName")
        };

        foreach (var row in productRows)
        {
            var product = new ProductRow
            {
                ProductKey = Required(row, "ProductKey"),
                Name = Required(row, "Name"),
                Commodity = Required(row, "Commodity"),
                Variety = Value(row, "Variety"),
                Brand = Required(row, "Brand"),
                Active = ParseBool(row, "Active")
            };
            input.Products.Add(product);
        }

        foreach (var row in packRows)
        {
            var pack = new PackRow
            {
                SourceRow = ParsePositive(row, "SourceRow"),
                ProductKey = Required(row, "ProductKey"),
                PackSize = Required(row, "PackSize"),
                Gtin = Required(row, "Gtin"),
                Upc = Value(row, "Upc"),
                Plu = Value(row, "Plu"),
                BasicIdentifierMode = Required(row, "BasicIdentifierMode"),
                OrganicDesignation = Value(row, "OrganicDesignation"),
                CountryOfOrigin = Value(row, "CountryOfOrigin"),
                OriginSubdivision = Value(row, "OriginSubdivision"),
                Grade = Value(row, "Grade"),
                ResponsibleParty = Value(row, "ResponsibleParty"),
                Location = Value(row, "Location"),
                DefaultTemplateId = Value(row, "DefaultTemplateId"),
                Active = ParseBool(row, "Active")
            };
            input.Packs.Add(pack);
        }

        // Cross-row checks need every row parsed first, because they compare counts, keys and
        // duplicates across whole tables.
        ValidateInput(input, info);
        return input;
    }

    /// <summary>
    /// Checks that the parsed rows agree with the metadata and with each other. Any failure throws
    /// InvalidDataException, naming the pack's SourceRow where one pack is at fault.
    /// </summary>
    private static void ValidateInput(
        ProvisioningInput input,
        Dictionary<string, string> info)
    {
        // ProductCount and PackCount must both be positive, so a provisioning set with no products
        // or no packs is always rejected.
        if (input.Products.Count != ParsePositive(info, "ProductCount"))
            throw new InvalidDataException("Provisioning Product count does not match its metadata.");
        if (input.Packs.Count != ParsePositive(info, "PackCount"))
            throw new InvalidDataException("Provisioning Pack count does not match its metadata.");
        var consumerRowsNotImported = ParseNonNegative(info, "ConsumerRowsNotImported");
        // Every source row must be either an imported pack or a counted consumer row; for example,
        // 40 packs plus 5 consumer rows must equal a SourceRowsTotal of 45.
        if (input.Packs.Count + consumerRowsNotImported != input.SourceRowsTotal)
            throw new InvalidDataException("Provisioning source-row accounting is incomplete.");

        if (input.Products.Select(x => x.ProductKey).Distinct(StringComparer.OrdinalIgnoreCase).Count() != input.Products.Count)
            throw new InvalidDataException("Provisioning Product keys are not unique.");
        // Names compare case-insensitively, so "Gala" and "GALA" count as duplicates.
        if (input.Products.Select(x => x.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != input.Products.Count)
            throw new InvalidDataException("Provisioning Product names are not unique.");

        var productKeys = new HashSet<string>(
            input.Products.Select(x => x.ProductKey), StringComparer.OrdinalIgnoreCase);
        foreach (var pack in input.Packs)
        {
            if (!productKeys.Contains(pack.ProductKey))
                throw new InvalidDataException("Pack source row " + pack.SourceRow + " references an unknown Product key.");
            if (!ValidationService.IsValidGtin14(pack.Gtin))
                throw new InvalidDataException("Pack source row " + pack.SourceRow + " has an invalid Case GTIN-14.");
            // UPC and PLU are optional and are checked only when present; their presence is
            // enforced separately by the mode checks below.
            if (!string.IsNullOrWhiteSpace(pack.Upc) && !ValidationService.IsValidUpcA(pack.Upc))
                throw new InvalidDataException("Pack source row " + pack.SourceRow + " has an invalid UPC-A.");
            if (!string.IsNullOrWhiteSpace(pack.Plu) && !ValidationService.IsValidProductionPlu(pack.Plu))
                throw new InvalidDataException("Pack source row " + pack.SourceRow + " has an invalid PLU.");
            // The mode match is case-sensitive, so "plu" or "UPC" is rejected.
            if (!string.Equals(pack.BasicIdentifierMode, "Unspecified", StringComparison.Ordinal)
                && !string.Equals(pack.BasicIdentifierMode, "Plu", StringComparison.Ordinal)
                && !string.Equals(pack.BasicIdentifierMode, "Upc", StringComparison.Ordinal))
                throw new InvalidDataException("Pack source row " + pack.SourceRow + " has an unsupported Basic identifier mode.");
            if (string.Equals(pack.BasicIdentifierMode, "Plu", StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace(pack.Plu))
                throw new InvalidDataException("Pack source row " + pack.SourceRow + " selects PLU mode without a PLU.");
            if (string.Equals(pack.BasicIdentifierMode, "Upc", StringComparison.Ordinal)
                && string.IsNullOrWhiteSpace(pack.Upc))
                throw new InvalidDataException("Pack source row " + pack.SourceRow + " selects UPC mode without a UPC.");
        }
        // Case GTINs must be unique across all packs, not just within one product.
        if (input.Packs.Select(x => x.Gtin).Distinct(StringComparer.Ordinal).Count() != input.Packs.Count)
            throw new InvalidDataException("Provisioning Case GTINs are not unique.");
        // Within one product, pack sizes must differ case-insensitively; two different products
        // may share a pack size such as "40 lb".
        if (input.Packs.GroupBy(x => x.ProductKey, StringComparer.OrdinalIgnoreCase)
            .Any(g => g.Select(x => x.PackSize.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != g.Count()))
            throw new InvalidDataException("A Product has duplicate Pack identities.");
    }

    /// <summary>
    /// Throws when any of the five tables holds rows. The table names come from a fixed array,
    /// which is why they are joined into the SQL text rather than passed as parameters.
    /// </summary>
    private static void EnsureCleanTarget(SqliteConnection connection)
    {
        foreach (var table in new[] { "Products", "ProductConfigurations", "PrintJobs", "OwnerCredentials", "LicensedCompanies" })
        {
            using var command = new SqliteCommand("SELECT COUNT(*) FROM " + table + ";", connection);
            if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                throw new InvalidOperationException("First-install target is not clean: " + table + " contains data.");
        }
    }

    /// <summary>
    /// The first line is the header; blank lines are skipped, and every other line must split into
    /// exactly as many tab fields as the header. A file with only a header gives zero rows, while a
    /// file with no lines at all throws.
    /// </summary>
    private static List<Dictionary<string, string>> ReadTable(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("Provisioning table is missing.", path);
        var lines = File.ReadAllLines(path);
        if (lines.Length < 1)
            throw new InvalidDataException("Provisioning table is empty: " + path);
        var headers = lines[0].Split('\t');
        var rows = new List<Dictionary<string, string>>();
        for (var i = 1; i < lines.Length; i++)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            var fields = lines[i].Split('\t');
            if (fields.Length != headers.Length)
                throw new InvalidDataException("Provisioning row " + (i + 1) + " has the wrong number of fields: " + path);
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Header names are matched case-insensitively; a repeated header name makes Add throw.
            for (var j = 0; j < headers.Length; j++) row.Add(headers[j], fields[j]);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Reads a two-column table with Key and Value headers. A repeated key, compared
    /// case-insensitively, makes Add throw, and a blank key or value is rejected by Required.
    /// </summary>
    private static Dictionary<string, string> ReadKeyValues(string path)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in ReadTable(path))
            result.Add(Required(row, "Key"), Required(row, "Value"));
        return result;
    }

    private static void RequireValue(Dictionary<string, string> values, string key, string expected)
    {
        if (!values.TryGetValue(key, out var value)
            || !string.Equals(value, expected, StringComparison.Ordinal))
            throw new InvalidDataException("Provisioning metadata " + key + " must equal " + expected + ".");
    }

    /// <summary>
    /// Returns the trimmed value, and a field that is missing, empty or whitespace-only is treated
    /// as absent.
    /// </summary>
    private static string Required(Dictionary<string, string> row, string key)
    {
        var value = Value(row, key);
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidDataException("Provisioning field is required: " + key);
        return value.Trim();
    }

    private static string Value(Dictionary<string, string> row, string key)
    {
        // A missing column gives an empty string, so Value never returns null.
        return row.TryGetValue(key, out var value) ? (value ?? string.Empty).Trim() : string.Empty;
    }

    private static int ParsePositive(Dictionary<string, string> row, string key)
    {
        // NumberStyles.None accepts digits only, so "+5", " 5", "1,000" and values above
        // int.MaxValue all fail parsing.
        if (!int.TryParse(Required(row, key), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 1)
            throw new InvalidDataException("Provisioning field must be a positive integer: " + key);
        return value;
    }

    private static int ParseNonNegative(Dictionary<string, string> row, string key)
    {
        if (!int.TryParse(Required(row, key), NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < 0)
            throw new InvalidDataException("Provisioning field must be a non-negative integer: " + key);
        return value;
    }

    private static bool ParseBool(Dictionary<string, string> row, string key)
    {
        // bool.TryParse accepts "True" or "False" in any letter case, so "1" and "yes" are
        // rejected.
        if (!bool.TryParse(Required(row, key), out var value))
            throw new InvalidDataException("Provisioning field must be True or False: " + key);
        return value;
    }

    private static object DbText(string value)
    {
        // A blank value becomes DBNull, so the column stores NULL; anything else is stored
        // trimmed.
        return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
    }

    private void DeleteNewDatabaseFiles()
    {
        // The -wal and -shm names are SQLite's write-ahead-log companion files, removed along with
        // the main file.
        foreach (var path in new[] { _databasePath, _databasePath + "-wal", _databasePath + "-shm" })
            if (File.Exists(path))
                File.Delete(path);
    }

    /// <summary>
    /// Holds the parsed metadata totals and the product and pack rows in file order.
    /// </summary>
    private sealed class ProvisioningInput
    {
        public int SourceRowsTotal;
        public string LicensedCompanyName;
        public readonly List<ProductRow> Products = new List<ProductRow>();
        public readonly List<PackRow> Packs = new List<PackRow>();
    }

    private sealed class ProductRow
    {
        public string ProductKey;
        public string Name;
        public string Commodity;
        public string Variety;
        public string Brand;
        public bool Active;
    }

    private sealed class PackRow
    {
        /// <summary>
        /// SourceRow appears only in validation error messages; it is not written to the database.
        /// </summary>
        public int SourceRow;
        public string ProductKey;
        public string PackSize;
        public string Gtin;
        public string Upc;
        public string Plu;
        public string BasicIdentifierMode;
        public string OrganicDesignation;
        public string CountryOfOrigin;
        public string OriginSubdivision;
        public string Grade;
        public string ResponsibleParty;
        public string Location;
        public string DefaultTemplateId;
        public bool Active;
    }
}
