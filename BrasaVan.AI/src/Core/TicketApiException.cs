using System;

namespace BrasaVan.AI.Core
{
    public class TicketApiException : Exception
    {
        /// <summary>
        /// Null for timeouts and network errors; only a non-success HTTP response sets it.
        /// </summary>
        public int? StatusCode { get; }
        public TicketApiException(string message, int? statusCode = null) : base(message) => StatusCode = statusCode;
    }
}
