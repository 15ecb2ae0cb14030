namespace BrasaVan.AI.Core
{
    /// <summary>
    /// One bug report as the ticket API takes it. Attachments travel inline as base64.
    /// </summary>
    public class TicketSubmitRequestDto
    {
        public string ReporterEmail { get; set; }
        public string ReporterName { get; set; }
        public string Source { get; set; }
        public string Category { get; set; }
        public string Severity { get; set; }
        public string Subject { get; set; }
        public string Description { get; set; }
        public string AppVersion { get; set; }
        public string EnvironmentInfo { get; set; }
        public string LogFileName { get; set; }
        public string LogFileContentBase64 { get; set; }
        public string ScreenshotFileName { get; set; }
        public string ScreenshotContentBase64 { get; set; }
    }

    /// <summary>
    /// The ticket API's answer: the ticket number on success, otherwise the reason in Message.
    /// </summary>
    public class TicketSubmitResponseDto
    {
        public bool Success { get; set; }
        public string TicketNumber { get; set; }
        public string Message { get; set; }
    }
}
