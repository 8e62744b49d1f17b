namespace MelteFen.Domain;

/// <summary>Optional explicit default template for a named distribution.</summary>
public sealed class CustomerTemplateDefault
{
    /// <summary>Gets or sets the distribution key.</summary>
    public string? CustomerKey { get; set; }

    /// <summary>Gets or sets the default template identifier.</summary>
    public string? TemplateId { get; set; }

    /// <summary>Gets or sets whether this default is active.</summary>
    public bool Active { get; set; }
}
