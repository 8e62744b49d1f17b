/*
 * Holds a fixed set of label renderers created in the constructor and answers template lookups
 * over them. The list properties project renderer metadata, filtered either by
 * TemplateLaunchPolicy or by template ID. Every lookup, render or metadata call goes through
 * Resolve. Resolve matches the trimmed ID without regard to case and, when a version is given,
 * requires that version to match exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelteFen.Application;
using MelteFen.Domain;

namespace MelteFen.Printing;

public sealed class LabelTemplateCatalog : ILabelTemplateCatalog
{
    private readonly IList<ILabelTemplateRenderer> _renderers;

    public LabelTemplateCatalog()
    {
        // Resolve takes the first renderer whose ID matches, so this order decides which renderer
        // wins if two ever share an ID.
        _renderers = new List<ILabelTemplateRenderer>
        {
            new PeldelinFourByTwoZplRenderer(),
            new CartonPalletZplRenderer(),
            new WalmartPeldelinZplRenderer(),
            new SamsClubPeldelinZplRenderer(),
            new SamsClub2023ZplRenderer(),
            new SamsClubPeldelinV2ZplRenderer(),
            new PeldelinHarmonized2024UsRenderer()
        };
    }

    /// <summary>
    /// Each access rebuilds the list from renderer metadata; nothing is cached.
    /// </summary>
    public IList<LabelTemplate> Templates => TemplateLaunchPolicy.ActiveTemplates(_renderers.Select(x => x.Metadata));

    public IList<LabelTemplate> CompatibilityTemplates => _renderers.Select(x => x.Metadata).ToList();

    /// <summary>
    /// Every renderer except the harmonized one, with the ID matched ignoring case.
    /// </summary>
    public IList<LabelTemplate> LegacyCompatibilityTemplates =>
        _renderers.Where(x => !string.Equals(x.TemplateId, "peldelin_harmonized_2024_us", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Metadata)
            .ToList();

    public IList<LabelTemplate> RetiredTemplates =>
        _renderers.Where(x => TemplateLaunchPolicy.IsRetired(x.TemplateId)).Select(x => x.Metadata).ToList();

    /// <summary>
    /// A null version means any version of the matched renderer is accepted.
    /// </summary>
    public LabelTemplate ResolveMetadata(string templateId) => Resolve(templateId, null).Metadata;

    public LabelTemplateLayout ResolveLayout(string templateId) => Resolve(templateId, null).Layout;

    public string Render(string templateId, string templateVersion, LabelModel model, int quantity) =>
        Resolve(templateId, templateVersion).Render(model, quantity);

    public ILabelTemplateRenderer Resolve(string templateId, string templateVersion)
    {
        if (string.IsNullOrWhiteSpace(templateId)) throw new InvalidOperationException("Select a label template before previewing or printing.");
        string stableId = templateId.Trim();
        ILabelTemplateRenderer renderer = _renderers.FirstOrDefault(x => string.Equals(x.TemplateId, stableId, StringComparison.OrdinalIgnoreCase));
        if (renderer == null) throw new InvalidOperationException("Unknown label template ID: " + stableId);
        // Only the first matching renderer's version is compared, ordinal and after trimming.
        // Example: ID " abc " finds renderer "ABC", but a requested version "2.0" against a
        // renderer version "2.0.0" throws.
        if (!string.IsNullOrWhiteSpace(templateVersion) &&
            !string.Equals(renderer.TemplateVersion, templateVersion.Trim(), StringComparison.Ordinal)) throw new InvalidOperationException("Template " + stableId + " version " + templateVersion + " is not available. Historical reprints must use their stored ZPL snapshot.");
        return renderer;
    }
}
