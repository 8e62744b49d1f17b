namespace MelteFen.Domain;

/// <summary>Metadata for an immutable label template.</summary>
public sealed class LabelTemplate
{
    /// <summary>Gets or sets the local database identifier.</summary>
    public long Id { get; set; }

    /// <summary>Gets or sets the stable template identifier.</summary>
    public string? TemplateId { get; set; }

    /// <summary>Gets or sets the human-readable name.</summary>
    public string? Name { get; set; }

    /// <summary>Gets or sets the renderer key.</summary>
    public string? RendererKey { get; set; }

    /// <summary>Gets or sets the version whose geometry and commands are embedded by the renderer.</summary>
    public string? TemplateVersion { get; set; }

    /// <summary>Gets or sets the template description.</summary>
    public string? Description { get; set; }

    /// <summary>Gets or sets the intended application use.</summary>
    public string? IntendedUse { get; set; }

    /// <summary>Gets or sets the supported printer resolution.</summary>
    public int Dpi { get; set; }

    /// <summary>Gets or sets the native label width in printer dots.</summary>
    public int WidthDots { get; set; }

    /// <summary>Gets or sets the native label height in printer dots.</summary>
    public int HeightDots { get; set; }

    /// <summary>Gets the native width in inches.</summary>
    public decimal LabelWidthInches => Dpi > 0 ? decimal.Round(WidthDots / (decimal)Dpi, 2) : 0m;

    /// <summary>Gets the native height in inches.</summary>
    public decimal LabelHeightInches => Dpi > 0 ? decimal.Round(HeightDots / (decimal)Dpi, 2) : 0m;

    /// <summary>Gets or sets whether the template is selectable by default.</summary>
    public bool Active { get; set; }

    /// <summary>Gets or sets whether the renderer requires a valid UPC-A value.</summary>
    public bool RequiresUpc { get; set; }

    /// <summary>Gets or sets whether the renderer supports a QR/matrix region.</summary>
    public bool SupportsQr { get; set; }

    /// <summary>Gets or sets whether the renderer supports a Voice Pick code.</summary>
    public bool SupportsVoicePick { get; set; }

    /// <summary>Gets or sets the bounded promotion status.</summary>
    public string? ValidationStatus { get; set; }

    /// <summary>Gets or sets the QA status of the embedded software geometry.</summary>
    public string? SoftwareLayoutQaStatus { get; set; }

    /// <inheritdoc />
    public override string ToString() => Name ?? TemplateId ?? string.Empty;
}
