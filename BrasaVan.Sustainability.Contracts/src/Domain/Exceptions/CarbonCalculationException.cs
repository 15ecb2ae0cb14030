namespace BrasaVan.Sustainability.Contracts.Domain.Exceptions;

using System;

/// <summary>
/// Invalid request (INVALID_REQUEST).
/// </summary>
public class ValidationException : SustainabilityException
{
    /// <summary>
    /// The message goes to the user unchanged. The code is fixed.
    /// </summary>
    public ValidationException(string message)
        : base("INVALID_REQUEST", message)
    {
    }
}

/// <summary>
/// Unsupported region key (INVALID_REGION).
/// </summary>
public class UnknownRegionException : SustainabilityException
{
    /// <summary>
    /// The rejected key is echoed verbatim into the user message.
    /// </summary>
    public UnknownRegionException(string region)
        : base("INVALID_REGION", $"Unsupported region key '{region}'.")
    {
        // Developer detail kept out of the user message.
        Details = "See API spec §3 for the list of supported region codes.";
    }
}

/// <summary>
/// Empty <c>elements</c> array (NO_ELEMENTS) — better to fail loudly than return zeroes.
/// </summary>
public class NoElementsException : SustainabilityException
{
    /// <summary>
    /// Raised for an empty element list instead of returning an all-zero result.
    /// </summary>
    public NoElementsException()
        : base("NO_ELEMENTS", "The 'elements' array must contain at least one element.")
    {
    }
}

/// <summary>
/// No material match for an element (MATERIAL_NOT_FOUND).
/// </summary>
public class MaterialNotFoundException : SustainabilityException
{
    /// <summary>
    /// The user message names only the element. Material class and region go into Details, and
    /// ElementId is set so callers can point at the element.
    /// </summary>
    public MaterialNotFoundException(string elementId, string materialClass, string region)
        : base("MATERIAL_NOT_FOUND", $"Could not match material for element '{elementId}'.")
    {
        ElementId = elementId;
        Details = $"Material class '{materialClass}' not found in regional database for {region}.";
    }
}

/// <summary>
/// Climate data unavailable for operational energy (CLIMATE_DATA_MISSING).
/// </summary>
public class ClimateDataMissingException : SustainabilityException
{
    /// <summary>
    /// A null or empty city chooses the "not provided" message. Otherwise the named city could not
    /// be loaded.
    /// </summary>
    public ClimateDataMissingException(string? city)
        : base(
            "CLIMATE_DATA_MISSING",
            string.IsNullOrEmpty(city)
                ? "Operational energy is enabled but climate_city was not provided."
                : $"Climate data for city '{city}' could not be loaded.")
    {
    }
}

/// <summary>
/// Calculation failure (CALCULATION_ERROR — division by zero, etc.).
/// </summary>
public class CalculationException : SustainabilityException
{
    /// <summary>
    /// The inner exception is kept so the original failure, such as a division by zero, survives
    /// for logging.
    /// </summary>
    public CalculationException(string message, Exception? inner = null)
        : base("CALCULATION_ERROR", message, inner)
    {
    }
}
