/*
 * Chooses the default template id by precedence, first configuration, then customer, then global.
 * It then classifies the choice for a new print as usable, retired or unknown, using
 * TemplateLaunchPolicy for the id lists. The outcome is returned as a
 * TemplatePreferenceResolution, where a message without a selected id means the operator must pick
 * a template.
 */
namespace MelteFen.Application
{
    /// <summary>Pure precedence resolver for the default template.</summary>
    public static class TemplateSelectionPolicy
    {
        /// <summary>
        /// The first non-blank value wins and is trimmed. With a blank configuration value, a
        /// customer value of " carton_pallet " and any global value, the result is carton_pallet.
        /// If all three are blank, the result is an empty string.
        /// </summary>
        public static string Select(string? configurationDefault, string? customerDefault, string? globalDefault)
        {
            if (!string.IsNullOrWhiteSpace(configurationDefault)) { return configurationDefault.Trim(); }
            if (!string.IsNullOrWhiteSpace(customerDefault)) { return customerDefault.Trim(); }
            if (!string.IsNullOrWhiteSpace(globalDefault)) { return globalDefault.Trim(); }
            return string.Empty;
        }

        /// <summary>Resolves the saved template preference for a new print.</summary>
        public static TemplatePreferenceResolution ResolveForNewPrint(string? configurationDefault, string? customerDefault, string? globalDefault)
        {
            // When no preference exists anywhere, the result is an all-empty resolution, and its
            // RequiresOperatorSelection is false because it carries no message.
            string selected = Select(configurationDefault, customerDefault, globalDefault);
            if (string.IsNullOrWhiteSpace(selected))
            {
                return new TemplatePreferenceResolution();
            }

            if (TemplateLaunchPolicy.IsAvailableForNewPrint(selected))
            {
                return new TemplatePreferenceResolution { SelectedTemplateId = selected };
            }

            // The retired check runs only after the active check fails, and a retired preference
            // is reported instead of being replaced.
            if (TemplateLaunchPolicy.IsRetired(selected))
            {
                return new TemplatePreferenceResolution
                {
                    RetiredTemplateId = selected,
                    Message = TemplateLaunchPolicy.RetiredPreferenceMessage
                };
            }

            // Unknown is deliberately distinguished from retired; either result requires operator selection.
            return new TemplatePreferenceResolution
            {
                UnavailableTemplateId = selected,
                Message = "The saved template preference is unavailable. Select one of the three active templates."
            };
        }
    }

    /// <summary>Operator-safe explanation of why an explicit preference, rather than a silent fallback, must be corrected.</summary>
    public sealed class TemplatePreferenceResolution
    {
        public string SelectedTemplateId { get; set; } = string.Empty;

        public string RetiredTemplateId { get; set; } = string.Empty;

        public string UnavailableTemplateId { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// True only for the retired and unknown outcomes, because those are the only ones that set
        /// a message without a selected id.
        /// </summary>
        public bool RequiresOperatorSelection => string.IsNullOrWhiteSpace(SelectedTemplateId) && !string.IsNullOrWhiteSpace(Message);
    }
}
