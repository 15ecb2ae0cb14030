namespace BrasaVan.Sustainability.Contracts.Domain.Exceptions;

using System;

/// <summary>
/// Base for the domain exceptions of the carbon API. Each concrete type carries its
/// error code.
/// </summary>
public abstract class SustainabilityException : Exception
{
    /// <summary>
    /// Protected: only concrete subclasses pick a code, so every instance carries one.
    /// </summary>
    protected SustainabilityException(string code, string message, Exception? inner = null)
        : base(message, inner)
    {
        // Code is get-only and set once here. ElementId and Details stay settable after
        // construction.
        Code = code;
    }

    /// <summary>Stable string error code.</summary>
    public string Code { get; }

    /// <summary>Which element triggered the failure, if known.</summary>
    public string? ElementId { get; set; }

    /// <summary>
    /// Free-form developer detail beside the user message.
    /// </summary>
    public string? Details { get; set; }
}
