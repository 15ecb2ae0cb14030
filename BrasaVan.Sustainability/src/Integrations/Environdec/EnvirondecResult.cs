namespace BrasaVan.Sustainability.Integrations.Environdec
{
    /// <summary>
    /// Outcome of an Environdec API call, kept apart from exceptions because the ingest needs to treat
    /// "this EPD has no digital data" and "try again later" differently from a hard failure.
    /// </summary>
    public enum EnvirondecFetchStatus
    {
        /// <summary>HTTP 2xx with a body.</summary>
        Ok,

        /// <summary>HTTP 404: the registration number does not exist (or no longer does).</summary>
        NotFound,

        /// <summary>HTTP 400 on the bundle endpoint: the EPD carries no machine-readable package.
        /// This is the outcome that has to be treated as a skip and not counted as an error.</summary>
        NoDigitalData,

        /// <summary>HTTP 500: the service failed while building this package.</summary>
        ServerError,

        /// <summary>Anything else: 401, 403, 429, a time-out, a dropped connection, a malformed body.</summary>
        Failed,
    }

    /// <summary>A typed result; <c>Value</c> is present only when <c>Status == Ok</c>.</summary>
    public sealed class EnvirondecFetch<T>
    {
        /// <summary>
        /// The default value is Ok, the first enum member, so every construction has to set Status
        /// explicitly.
        /// </summary>
        public EnvirondecFetchStatus Status { get; set; }
        /// <summary>
        /// Left at default(T) on every non-Ok outcome; read it only after checking Status.
        /// </summary>
        public T Value { get; set; }

        /// <summary>The response body (truncated) or the local exception message, for logging only.</summary>
        public string Message { get; set; }
    }
}
