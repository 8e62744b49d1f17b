/*
 * Supplies the lot-print flow in the order a user picks: active licensed companies, then a
 * company's commodities, then the packs for that company and commodity, then a label template for
 * the chosen pack, and finally a PrintRequest built from those picks. Every lookup reads fresh
 * from the one repository the service holds. Template resolution reports failure as a blocked
 * result instead of throwing, but CreateRequest throws when given a resolution without a template.
 * The small classes below carry optional overrides, the template outcome and one display row per
 * pack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelteFen.Domain;

namespace MelteFen.Application
{
    public sealed class LotPrintService
    {
        private readonly IApplicationRepository _repository;

        public LotPrintService(IApplicationRepository repository)
        {
            if (repository == null) throw new ArgumentNullException("repository");
            _repository = repository;
        }

        public IList<LicensedCompany> GetActiveCompanies()
        {
            // Company listing needs the repository to also implement ILicensingRepository; if it
            // does not, the screen gets an empty list rather than an exception.
            ILicensingRepository licensing = _repository as ILicensingRepository;
            if (licensing == null) return new List<LicensedCompany>();
            // Only active companies whose slot has not been released are offered, sorted by name.
            return licensing.GetLicensedCompanies(false)
                .Where(x => x.Active && !x.SlotReleased)
                .OrderBy(x => x.CompanyName)
                .ToList();
        }

        public IList<string> GetCommodities(string companyId)
        {
            // Commodity names are trimmed, blanks dropped and case-only variants merged, with
            // Distinct keeping the first spelling seen; for example " Apple" and "APPLE" yield one
            // entry, "Apple".
            return _repository.GetProducts(false)
                .Where(x => x.Active && x.LicensedCompanyActive && !x.LicensedCompanySlotReleased
                    && string.Equals(x.LicensedCompanyId, companyId, StringComparison.Ordinal))
                .Select(x => (x.Commodity ?? string.Empty).Trim())
                .Where(x => x.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public IList<ProductConfiguration> GetPacks(string companyId, string commodity)
        {
            // The commodity is trimmed here and compared without case against each pack's trimmed
            // commodity, so any value GetCommodities returned matches its packs. A blank company
            // or commodity returns an empty list without touching the repository.
            string selected = (commodity ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(companyId) || selected.Length == 0) return new List<ProductConfiguration>();
            return _repository.GetProductConfigurations(false)
                .Where(x => x.Active && x.ParentProductActive && x.LicensedCompanyActive && !x.LicensedCompanySlotReleased
                    && string.Equals(x.LicensedCompanyId, companyId, StringComparison.Ordinal)
                    && string.Equals((x.Commodity ?? string.Empty).Trim(), selected, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x => x.PackSize, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Gtin, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Id)
                .ToList();
        }

        public LotPrintTemplateResolution ResolvePreferredTemplate(ProductConfiguration pack)
        {
            // A null pack gets a blocked result, not an exception.
            if (pack == null) return LotPrintTemplateResolution.Blocked("Template Required");
            string customerTemplateId = string.Empty;
            // The customer default is looked up only when the pack names a customer; otherwise an
            // empty id goes to the selection policy.
            if (!string.IsNullOrWhiteSpace(pack.Customer)) customerTemplateId = _repository.GetCustomerDefaultTemplateId(pack.Customer);
            string globalTemplateId = _repository.GetSetting("GlobalDefaultTemplateId", string.Empty);
            TemplatePreferenceResolution preference = TemplateSelectionPolicy.ResolveForNewPrint(pack.DefaultTemplateId, customerTemplateId, globalTemplateId);
            // An empty policy message falls back to the "Template Required" text.
            if (string.IsNullOrWhiteSpace(preference.SelectedTemplateId)) return LotPrintTemplateResolution.Blocked(string.IsNullOrWhiteSpace(preference.Message) ? "Template Required" : preference.Message);
            LabelTemplate template = _repository.GetLabelTemplates(false).FirstOrDefault(x => string.Equals(x.TemplateId, preference.SelectedTemplateId, StringComparison.OrdinalIgnoreCase));
            // The chosen id must match a known template, compared without case, and the launch
            // policy must allow it for new prints; failing either gives a blocked result.
            if (template == null || !TemplateLaunchPolicy.IsAvailableForNewPrint(template.TemplateId)) return LotPrintTemplateResolution.Blocked("Template Required");
            // The source label depends only on which inputs are non-blank: a pack default wins,
            // then a customer default, otherwise the application default.
            string source = !string.IsNullOrWhiteSpace(pack.DefaultTemplateId) ? "Pack preferred template"
                : !string.IsNullOrWhiteSpace(customerTemplateId) ? "Customer default template"
                : "Application default template";
            return new LotPrintTemplateResolution { Template = template, DisplayName = template.Name, Source = source };
        }

        public PrintRequest CreateRequest(string companyId, string lotNumber, DateTime packDate, ProductConfiguration pack, PrinterConfiguration printer, LotPrintTemplateResolution template)
        {
            // Passing null overrides has the same effect as passing an empty override object.
            return CreateRequest(companyId, lotNumber, packDate, pack, printer, template, null);
        }

        public PrintRequest CreateRequest(string companyId, string lotNumber, DateTime packDate, ProductConfiguration pack, PrinterConfiguration printer, LotPrintTemplateResolution template, LotPrintOptionalOverrides overrides)
        {
            // A blocked resolution has no Template, so passing one here throws instead of building
            // a request.
            if (template == null || template.Template == null) throw new InvalidOperationException("Configure a usable preferred template for this Pack before using Lot Print.");
            overrides = overrides ?? new LotPrintOptionalOverrides();
            return new PrintRequest
            {
                SelectedLicensedCompanyId = companyId,
                ProductConfiguration = pack,
                Printer = printer,
                LotNumber = string.Equals(template.Template.TemplateId, "peldelin_harmonized_2024_us", StringComparison.OrdinalIgnoreCase)
                    ? (lotNumber ?? string.Empty)
                    : (lotNumber ?? string.Empty).Trim(),
                PackDate = packDate.Date,
                Quantity = 1,
                TemplateId = template.Template.TemplateId,
                TemplateVersion = template.Template.TemplateVersion,
                TemplateDisplayName = template.Template.Name,
                Origin = OriginCatalog.ResolvePackOrigin(pack),
                FacilityLocationOverride = overrides.FacilityLocation,
                CustomerDestinationOverride = overrides.CustomerDestination,
                AdditionalCustomerReferenceOverride = overrides.AdditionalCustomerReference
            };
        }
    }

    public sealed class LotPrintOptionalOverrides
    {
        public string FacilityLocation { get; set; }
        public string CustomerDestination { get; set; }
        public string AdditionalCustomerReference { get; set; }
        public string PackWeek { get; set; }
        /// <summary>
        /// IsEmpty checks only the three fields that CreateRequest copies into the request;
        /// PackWeek does not affect it.
        /// </summary>
        public bool IsEmpty { get { return string.IsNullOrWhiteSpace(FacilityLocation) && string.IsNullOrWhiteSpace(CustomerDestination) && string.IsNullOrWhiteSpace(AdditionalCustomerReference); } }
    }

    public sealed class LotPrintTemplateResolution
    {
        public LabelTemplate Template { get; set; }
        public string DisplayName { get; set; }
        public string Source { get; set; }
        public string BlockingMessage { get; set; }
        /// <summary>
        /// A result from Blocked always has a null Template, so it is never usable.
        /// </summary>
        public bool IsUsable { get { return Template != null && string.IsNullOrWhiteSpace(BlockingMessage); } }

        public static LotPrintTemplateResolution Blocked(string message)
        {
            // A null message falls back to "Template Required", so BlockingMessage is set and
            // IsUsable stays false.
            return new LotPrintTemplateResolution { DisplayName = "Template Required", BlockingMessage = message ?? "Template Required" };
        }
    }

    /// <summary>
    /// A display row for one pack. Each text property returns an empty string when Pack is null,
    /// and TemplateName shows "Template Required" when no resolution is attached.
    /// </summary>
    public sealed class LotPrintPackRow
    {
        public ProductConfiguration Pack { get; set; }
        public LotPrintTemplateResolution Template { get; set; }
        public string PackName { get { return Pack == null ? string.Empty : Pack.PackDisplayName; } }
        public string Variety { get { return Pack == null ? string.Empty : (Pack.Variety ?? string.Empty); } }
        /// <summary>
        /// The pack's resolved origin is turned into a display country name from its country code.
        /// </summary>
        public string Origin { get { return Pack == null ? string.Empty : OriginCatalog.DisplayCountry(OriginCatalog.ResolvePackOrigin(Pack).CountryCode); } }
        public string Gtin { get { return Pack == null ? string.Empty : (Pack.Gtin ?? string.Empty); } }
        public string TemplateName { get { return Template == null ? "Template Required" : Template.DisplayName; } }
    }
}
