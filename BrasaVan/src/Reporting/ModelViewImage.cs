namespace BrasaVan.Reporting;

/// <summary>A captured model view for the report: its caption and the image as a data URI.</summary>
public sealed class ModelViewImage
{
    public string Label { get; set; } = string.Empty;
    public string DataUri { get; set; } = string.Empty;
}
