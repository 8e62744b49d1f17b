/*
 * Holds the fixed lists of active and retired template ids. It answers whether an id may start a
 * new print, whether an id is retired, and which supplied templates to offer, in operator order.
 * Ids are compared after trimming and without regard to case, and an id that is in neither list is
 * neither available nor retired.
 */
using MelteFen.Domain;

namespace MelteFen.Application
{
    /// <summary>Single authority for which templates may be selected for a new print versus inspected from history.</summary>
    public static class TemplateLaunchPolicy
    {
        public const string RetiredNewPrintMessage = "This template is retired and is not available for new prints.";
        public const string RetiredPreferenceMessage = "The saved template preference is retired. Select one of the three active templates; it will not be remapped automatically.";
        public const string RetiredHistoryWithoutZplMessage = "This historical job cannot be reprinted because its retired template has no stored ZPL snapshot. Retired templates are never regenerated from current data.";

        /// <summary>
        /// This order is the operator-facing order that ActiveTemplates returns.
        /// </summary>
        private static readonly string[] ActiveIds = { "standard_peldelin", "carton_pallet", "peldelin_harmonized_2024_us" };
        private static readonly string[] RetiredIds = { "walmart_peldelin", "sams_club_peldelin", "sams_club_2023", "sams_club_peldelin_v2" };

        /// <summary>
        /// Each read builds a new list, so a caller can change the result without touching the
        /// arrays.
        /// </summary>
        public static IList<string> ActiveTemplateIds => ActiveIds.ToList();
        public static IList<string> RetiredTemplateIds => RetiredIds.ToList();

        public static bool IsAvailableForNewPrint(string? templateId)
        {
            // Null becomes an empty string, which matches no id, so null and blank input return
            // false.
            string normalized = (templateId ?? string.Empty).Trim();
            return ActiveIds.Any(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsRetired(string? templateId)
        {
            string normalized = (templateId ?? string.Empty).Trim();
            return RetiredIds.Any(x => string.Equals(x, normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Returns the supported templates in their operator-facing order.</summary>
        public static IList<LabelTemplate> ActiveTemplates(IEnumerable<LabelTemplate>? templates)
        {
            if (templates == null)
            {
                return new List<LabelTemplate>();
            }

            // Walks the active ids in order and takes the first supplied template that matches
            // each one, ignoring case. Ids with no match are dropped, so passing only
            // carton_pallet yields a one-item list.
            return ActiveIds
                .Select(id => templates.FirstOrDefault(x => string.Equals(x.TemplateId, id, StringComparison.OrdinalIgnoreCase)))
                .Where(x => x != null)
                .Cast<LabelTemplate>()
                .ToList();
        }
    }
}
