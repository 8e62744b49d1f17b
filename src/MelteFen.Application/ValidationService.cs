/*
 * Checks a print request and collects operator-facing error messages instead of throwing, so every
 * problem is reported in one pass. Validate runs the label-content checks first and then the
 * printer checks, merging the printer errors without duplicates. The label checks depend on the
 * template: a retired template needs a stored snapshot, the standard template adds identifier and
 * responsible-party rules, and the harmonized template skips the lot format and width checks.
 * VoicePickPolicyService also calls the static GTIN helpers.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MelteFen.Domain;

namespace MelteFen.Application
{
    /// <summary>Centralized local validation of print requests.</summary>
    public sealed class ValidationService
    {
        public ValidationResult Validate(PrintRequest request)
        {
            // For a null request both parts add the same message, and AppendErrors keeps only one
            // copy of it.
            ValidationResult result = ValidateLabelData(request);
            AppendErrors(result, ValidatePrinterAndSpool(request));
            return result;
        }

        /// <summary>Validates only label content.</summary>
        public ValidationResult ValidateLabelData(PrintRequest request)
        {
            var result = new ValidationResult();
            if (request == null) { result.Errors.Add("A print request is required."); return result; }
            // These flags are computed before the blank-template check; string.Equals with a null
            // id just returns false.
            bool isHarmonizedTemplate = string.Equals(request.TemplateId, "peldelin_harmonized_2024_us", StringComparison.OrdinalIgnoreCase);
            bool isStandardTemplate = string.Equals(request.TemplateId, "standard_peldelin", StringComparison.OrdinalIgnoreCase);
            // A retired template passes only as a reprint that has a stored ZPL payload or a
            // non-empty PDF payload. Otherwise, the message tells a reprint that lacks a snapshot
            // apart from a new print.
            if (string.IsNullOrWhiteSpace(request.TemplateId)) { result.Errors.Add("Select a label template before previewing or printing."); }
            else if (TemplateLaunchPolicy.IsRetired(request.TemplateId)) { bool historicalSnapshotAvailable = request.OriginalPrintJobId.HasValue && (!string.IsNullOrWhiteSpace(request.OriginalZplPayload) || (request.OriginalPdfPayload != null && request.OriginalPdfPayload.Length > 0)); if (!historicalSnapshotAvailable) { result.Errors.Add(request.OriginalPrintJobId.HasValue ? TemplateLaunchPolicy.RetiredHistoryWithoutZplMessage : TemplateLaunchPolicy.RetiredNewPrintMessage); } }
            if (request.ProductConfiguration == null) { result.Errors.Add("Select a product and pack size."); }
            else
            {
                if (!request.ProductConfiguration.Active) { result.Errors.Add("The selected product configuration is inactive."); }
                // DescribeGtin14Error names the specific cause: wrong length, non-digits, or the
                // expected check digit.
                if (!IsValidGtin14(request.ProductConfiguration.Gtin)) { result.Errors.Add(DescribeGtin14Error(request.ProductConfiguration.Gtin)); }
                if (!string.IsNullOrWhiteSpace(request.ProductConfiguration.Upc) && !IsValidUpcA(request.ProductConfiguration.Upc)) { result.Errors.Add("UPC-A must contain 12 numeric digits with a valid check digit."); }
                // A PLU is checked only when one is present, and a failing PLU is still accepted
                // when DemoDataPolicy allows it for this configuration.
                if (!string.IsNullOrWhiteSpace(request.ProductConfiguration.Plu) && !IsValidProductionPlu(request.ProductConfiguration.Plu) && !DemoDataPolicy.AllowsDevelopmentPlu(request.ProductConfiguration)) { result.Errors.Add("PLU must contain exactly 4 or 5 numeric digits. PLU is distinct from UPC-A."); }
                string twoDimensionalType = TwoDimensionalCodeTypes.Normalize(request.ProductConfiguration.TwoDimensionalCodeType);
                // An empty normalized type means there is no 2D code; otherwise only CustomQr and
                // GS1DigitalLink are accepted. For GS1DigitalLink, a trial Generate runs with the
                // GTIN, lot and pack date, and the message of any exception it throws becomes the
                // error.
                if (twoDimensionalType != "" && twoDimensionalType != "CustomQr" && twoDimensionalType != "GS1DigitalLink") { result.Errors.Add("Select None, GS1 Digital Link, or Custom QR."); }
                else if (twoDimensionalType == "CustomQr" && string.IsNullOrWhiteSpace(request.ProductConfiguration.TwoDimensionalCodeData)) { result.Errors.Add("Custom QR requires a manual URL or payload."); }
                else if (twoDimensionalType == "GS1DigitalLink") { try { new Gs1DigitalLinkService().Generate(request.ProductConfiguration.Gtin, request.LotNumber, request.PackDate); } catch (Exception ex) { result.Errors.Add(ex.Message); } }
                StructuredOrigin origin = OriginCatalog.ResolvePrintOrigin(request);
                // A subdivision is required only on the harmonized or standard template, and only
                // for a country where OriginCatalog requires one.
                if (string.IsNullOrWhiteSpace(origin.CountryCode)) { result.Errors.Add("Country of Origin is required for the current print job."); }
                else if ((isHarmonizedTemplate || isStandardTemplate) && OriginCatalog.RequiresSubdivision(origin.CountryCode))
                {
                    if (string.IsNullOrWhiteSpace(origin.SubdivisionCode)) { result.Errors.Add("A state or province is required for a single-commodity U.S. or Canadian origin."); }
                    else if (!OriginCatalog.IsKnownSubdivision(origin.CountryCode, origin.SubdivisionCode)) { result.Errors.Add("Select a valid state or province from the controlled origin list."); }
                }
                if (isStandardTemplate)
                {
                    BasicCaseIdentifierMode mode = request.ProductConfiguration.BasicCaseIdentifierMode; bool hasUpc = !string.IsNullOrWhiteSpace(request.ProductConfiguration.Upc); bool hasPlu = !string.IsNullOrWhiteSpace(request.ProductConfiguration.Plu);
                    // An unspecified mode is inferred only when exactly one of UPC and PLU is
                    // present; with both or neither present it stays unspecified and fails.
                    if (mode == BasicCaseIdentifierMode.Unspecified) { if (hasPlu && !hasUpc) { mode = BasicCaseIdentifierMode.Plu; } else if (hasUpc && !hasPlu) { mode = BasicCaseIdentifierMode.Upc; } }
                    if (mode == BasicCaseIdentifierMode.Unspecified) { result.Errors.Add("Select whether the Basic Case Label uses PLU (bulk case) or UPC-A (prepack case). A combined Basic identifier mode is not supported by the official reference."); }
                    else if (mode == BasicCaseIdentifierMode.Plu && !IsValidProductionPlu(request.ProductConfiguration.Plu)) { result.Errors.Add("The Basic Case Label PLU mode requires a valid 4- or 5-digit PLU."); }
                    else if (mode == BasicCaseIdentifierMode.Upc && !IsValidUpcA(request.ProductConfiguration.Upc)) { result.Errors.Add("The Basic Case Label UPC mode requires a valid 12-digit UPC-A with the correct check digit."); }
                    // The licensed company name is preferred. CompanyName counts only while the
                    // configuration has no saved id (Id <= 0), so a saved configuration without a
                    // licensed company fails this check.
                    string responsibleParty = !string.IsNullOrWhiteSpace(request.ProductConfiguration.LicensedCompanyName)
                        ? request.ProductConfiguration.LicensedCompanyName
                        : (request.ProductConfiguration.Id <= 0 ? request.ProductConfiguration.CompanyName : string.Empty);
                    if (string.IsNullOrWhiteSpace(responsibleParty))
                    {
                        result.Errors.Add("Responsible Party is required for the Basic Case Label.");
                    }
                }
            }
            // The harmonized template needs only a non-blank lot. Other templates must also match
            // LotPattern and then fit the 4-inch GS1-128 width estimate; the else-if chain reports
            // at most one lot error.
            if (string.IsNullOrWhiteSpace(request.LotNumber)) { result.Errors.Add("Lot / batch number is required."); }
            else if (!isHarmonizedTemplate && !IsValidLotNumber(request.LotNumber)) { result.Errors.Add("Lot must be 1-20 characters using letters, numbers, period, slash, underscore, or hyphen."); }
            else if (!isHarmonizedTemplate && !Gs1BarcodeWidthEstimator.FitsFourInchTemplate(request.LotNumber)) { result.Errors.Add("This alphanumeric lot is too wide for the 4-inch GS1-128 template at a safe 2-dot module width. Use a shorter lot or a future wider-label template; the barcode will not be silently compressed."); }
            // An unassigned DateTime defaults to MinValue, so that value is rejected as a missing
            // pack date.
            if (request.PackDate == DateTime.MinValue) { result.Errors.Add("Pack date is required."); }
            // Together with the next check, the accepted quantity range is 1 to 10,000 inclusive.
            if (request.Quantity <= 0) { result.Errors.Add("Quantity must be greater than zero."); }
            if (request.Quantity > 10000) { result.Errors.Add("Quantity cannot exceed 10,000 labels in one print job."); }
            // A request with OriginalPrintJobId set is treated as a reprint and must carry a
            // reason.
            if (request.OriginalPrintJobId.HasValue && string.IsNullOrWhiteSpace(request.ReprintReason)) { result.Errors.Add("A reason is required for a reprint."); }
            return result;
        }

        /// <summary>Validates the selected printer queue.</summary>
        public ValidationResult ValidatePrinterAndSpool(PrintRequest request)
        {
            var result = new ValidationResult();
            if (request == null) { result.Errors.Add("A print request is required."); return result; }
            // Inactivity is checked only when a queue name exists, so this method adds at most one
            // printer error.
            if (request.Printer == null || string.IsNullOrWhiteSpace(request.Printer.WindowsPrinterName)) { result.Errors.Add("Select a configured Windows printer queue."); }
            else if (!request.Printer.Active) { result.Errors.Add("The selected printer is inactive."); }
            return result;
        }

        private static void AppendErrors(ValidationResult target, ValidationResult source)
        {
            foreach (string item in source.Errors)
            {
                // Uses exact string equality, so only identical messages are dropped.
                if (!target.Errors.Contains(item)) { target.Errors.Add(item); }
            }
        }

        public static bool IsValidLotNumber(string? value)
        {
            // The value is trimmed before matching, so leading and trailing spaces are allowed.
            return !string.IsNullOrWhiteSpace(value) && LotPattern.IsMatch(value.Trim());
        }

        /// <summary>GS1 Mod-10 validation with weights 3,1 starting from the leftmost of the first thirteen digits.</summary>
        public static bool IsValidGtin14(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 14 || !value.All(char.IsDigit)) { return false; }
            // For 1234567890123, the weighted sum is 3×29 + 22 = 109, so the check digit is 1 and
            // 12345678901231 passes.
            int sum = 0;
            for (int position = 0; position < 13; position++) { int digit = value[position] - '0'; sum += digit * (position % 2 == 0 ? 3 : 1); }
            // The outer modulo turns 10 into 0 when the sum is already a multiple of ten.
            int check = (10 - (sum % 10)) % 10;
            return check == value[13] - '0';
        }

        /// <summary>Calculates the GS1 Mod-10 final digit for the first thirteen GTIN-14 digits.</summary>
        public static string CalculateGtin14CheckDigit(string firstThirteenDigits)
        {
            if (string.IsNullOrWhiteSpace(firstThirteenDigits) || firstThirteenDigits.Length != 13 || !firstThirteenDigits.All(char.IsDigit))
            {
                throw new ArgumentException("Exactly 13 numeric digits are required.", nameof(firstThirteenDigits));
            }

            int sum = 0;
            for (int position = 0; position < 13; position++)
            {
                sum += (firstThirteenDigits[position] - '0') * (position % 2 == 0 ? 3 : 1);
            }

            // Uses the same weights and formula as IsValidGtin14.
            return (((10 - (sum % 10)) % 10)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Provides a safe operator message for a GTIN-14 validation failure.</summary>
        public static string DescribeGtin14Error(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 14)
            {
                return "The selected product must have a GTIN-14 containing exactly 14 digits.";
            }

            if (!value.All(char.IsDigit))
            {
                return "The selected product GTIN-14 must contain numeric digits only.";
            }

            // This line is reached only with 14 digits, so the 13-digit call cannot throw. A valid
            // GTIN passed to this method still gets the check-digit message, because the method
            // does not test validity itself.
            string expected = CalculateGtin14CheckDigit(value.Substring(0, 13));
            return "Invalid GTIN-14 check digit. Expected final digit: " + expected + ". Verify the assigned GTIN before printing.";
        }

        public static bool IsValidUpcA(string? value)
        {
            // Uses the same weighting over eleven digits: for 12345678901 the sum is 3×26 + 20 =
            // 98, so the check digit is 2 and 123456789012 passes. Unlike the PLU check, the value
            // is not trimmed.
            if (string.IsNullOrWhiteSpace(value) || value.Length != 12 || !value.All(char.IsDigit)) { return false; }
            int sum = 0;
            for (int position = 0; position < 11; position++) { int digit = value[position] - '0'; sum += digit * (position % 2 == 0 ? 3 : 1); }
            int check = (10 - (sum % 10)) % 10;
            return check == value[11] - '0';
        }

        public static bool IsValidProductionPlu(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim();
            // Leading and trailing spaces are trimmed before the length and digit tests.
            return (trimmed.Length == 4 || trimmed.Length == 5) && trimmed.All(char.IsDigit);
        }

        /// <summary>
        /// The first character must be a letter or digit, followed by up to 19 more characters that
        /// may also be a period, slash, underscore or hyphen, for 1 to 20 characters in all.
        /// </summary>
        private static readonly Regex LotPattern = new Regex("^[A-Za-z0-9][A-Za-z0-9./_-]{0,19}$", RegexOptions.Compiled);
    }
}
