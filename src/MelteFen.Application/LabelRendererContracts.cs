/*
 * Defines the label-rendering contracts: a renderer turns a LabelModel and a quantity into a
 * string, and a catalog lists templates, resolves metadata and layout by id, and renders by
 * template id and version.
 */
using MelteFen.Domain;

namespace MelteFen.Application
{
    public interface ILabelRenderer
    {
        string RendererKey { get; }
        string Render(LabelModel model, int quantity);
    }

    public interface ILabelTemplateCatalog
    {
        IList<LabelTemplate> Templates { get; }
        LabelTemplate ResolveMetadata(string templateId);
        LabelTemplateLayout ResolveLayout(string templateId);
        string Render(string templateId, string templateVersion, LabelModel model, int quantity);
    }

    public interface ILabelTemplateRenderer : ILabelRenderer
    {
        string TemplateId { get; }
        string TemplateVersion { get; }
        LabelTemplate Metadata { get; }
        LabelTemplateLayout Layout { get; }
        IList<ZplLayoutRegion> GetLayoutRegions();
    }
}
