namespace BrasaVan.Sustainability.Services
{
    /// <summary>Kind of a <see cref="LogEntry"/>.</summary>
    public enum LogEntryType
    {
        Step,
        Equation,
        Info,
        Warning,
        Error,
        Summary
    }
}
