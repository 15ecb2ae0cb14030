/*
 * Exception for failed model requests, carrying the HTTP status code when one is known.
 */
using System;

namespace BrasaVan.AI.Core
{
    public class ClaudeApiException : Exception
    {
        public int? StatusCode { get; }
        public ClaudeApiException(string message, int? statusCode = null) : base(message) => StatusCode = statusCode;
    }
}
