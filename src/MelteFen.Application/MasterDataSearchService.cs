/*
 * Searches products and packs in memory and detects likely duplicates. Text compared by matches
 * goes through Normalize, which trims, collapses each run of inner whitespace to one space and
 * upper-cases with invariant rules, then compares ordinally; the GTIN check only trims. A null
 * collection is treated as empty. The service holds no state, so one instance can serve any number
 * of calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelteFen.Domain;

namespace MelteFen.Application
{
    public sealed class MasterDataSearchService
    {
        public IList<Product> FilterProducts(IEnumerable<Product> products, string search)
        {
            string query = Normalize(search);
            IEnumerable<Product> source = products ?? Enumerable.Empty<Product>();
            // An empty or all-whitespace search returns every item in a new list.
            if (query.Length == 0) return source.ToList();
            return source.Where(x =>
                Contains(x.Name, query) || Contains(x.Commodity, query) || Contains(x.Variety, query) ||
                Contains(x.Brand, query) || Contains(x.LicensedCompanyName, query)).ToList();
        }

        public IList<ProductConfiguration> FilterPacks(IEnumerable<ProductConfiguration> packs, string search)
        {
            string query = Normalize(search);
            IEnumerable<ProductConfiguration> source = packs ?? Enumerable.Empty<ProductConfiguration>();
            if (query.Length == 0) return source.ToList();
            return source.Where(x => Contains(x.PackSize, query) || Contains(x.Gtin, query) ||
                Contains(x.Upc, query) || Contains(x.Plu, query)).ToList();
        }

        /// <summary>
        /// The candidate itself is skipped by Id and only active products count. Null fields
        /// normalize to empty, so two blank brands count as the same.
        /// </summary>
        public Product FindLikelyDuplicateProduct(IEnumerable<Product> products, Product candidate)
        {
            if (candidate == null) return null;
            return (products ?? Enumerable.Empty<Product>()).FirstOrDefault(x =>
                x.Id != candidate.Id && x.Active &&
                Same(x.LicensedCompanyId, candidate.LicensedCompanyId) &&
                Same(x.Name, candidate.Name) && Same(x.Commodity, candidate.Commodity) &&
                Same(x.Variety, candidate.Variety) && Same(x.Brand, candidate.Brand));
        }

        /// <summary>
        /// GTINs are only trimmed, so case and inner spaces still matter. Unlike the other
        /// duplicate checks, inactive packs are included, and a blank candidate GTIN never matches
        /// anything.
        /// </summary>
        public ProductConfiguration FindExactGtinDuplicate(IEnumerable<ProductConfiguration> packs, ProductConfiguration candidate)
        {
            if (candidate == null) return null;
            string gtin = NormalizeGtin(candidate.Gtin);
            if (gtin.Length == 0) return null;
            return (packs ?? Enumerable.Empty<ProductConfiguration>()).FirstOrDefault(x => x.Id != candidate.Id && string.Equals(NormalizeGtin(x.Gtin), gtin, StringComparison.Ordinal));
        }

        /// <summary>
        /// A likely duplicate pack must belong to the same product, match size, origin country,
        /// subdivision and case identifier mode, and share a non-blank UPC or PLU.
        /// </summary>
        public ProductConfiguration FindLikelyDuplicatePack(IEnumerable<ProductConfiguration> packs, ProductConfiguration candidate)
        {
            if (candidate == null) return null;
            return (packs ?? Enumerable.Empty<ProductConfiguration>()).FirstOrDefault(x =>
                x.Id != candidate.Id && x.Active && x.ProductId == candidate.ProductId &&
                Same(x.PackSize, candidate.PackSize) && Same(x.CountryOfOrigin, candidate.CountryOfOrigin) &&
                Same(x.DefaultOriginSubdivisionCode, candidate.DefaultOriginSubdivisionCode) && x.BasicCaseIdentifierMode == candidate.BasicCaseIdentifierMode &&
                (SharesMeaningfulIdentifier(x, candidate)));
        }

        public static string NormalizeGtin(string value)
        {
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Example: "  red   delicious " becomes "RED DELICIOUS".
        /// </summary>
        public static string Normalize(string value)
        {
            string trimmed = (value ?? string.Empty).Trim();
            if (trimmed.Length == 0) return string.Empty;
            StringBuilder builder = new StringBuilder(trimmed.Length);
            bool pendingSpace = false;
            foreach (char character in trimmed)
            {
                if (char.IsWhiteSpace(character)) pendingSpace = true;
                else
                {
                    // A pending space is written only before the next visible character and only
                    // after earlier output, so no leading or trailing space can appear.
                    if (pendingSpace && builder.Length > 0) builder.Append(' ');
                    builder.Append(char.ToUpperInvariant(character));
                    pendingSpace = false;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The value is normalized on every call; the query must already be normalized by the
        /// caller.
        /// </summary>
        private static bool Contains(string value, string normalizedQuery)
        {
            return Normalize(value).IndexOf(normalizedQuery, StringComparison.Ordinal) >= 0;
        }

        private static bool Same(string first, string second)
        {
            return string.Equals(Normalize(first), Normalize(second), StringComparison.Ordinal);
        }

        /// <summary>
        /// Blank codes never match each other; the UPC is checked first, then the PLU.
        /// </summary>
        private static bool SharesMeaningfulIdentifier(ProductConfiguration first, ProductConfiguration second)
        {
            string upc = Normalize(first.Upc);
            if (upc.Length > 0 && string.Equals(upc, Normalize(second.Upc), StringComparison.Ordinal)) return true;
            string plu = Normalize(first.Plu);
            return plu.Length > 0 && string.Equals(plu, Normalize(second.Plu), StringComparison.Ordinal);
        }
    }
}
