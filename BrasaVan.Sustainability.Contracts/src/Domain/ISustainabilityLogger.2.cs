/*
 * Logging contract with three levels; only Error takes an exception, defaulting to null.
 */
using System;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    public interface ISustainabilityLogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception ex = null);
    }
}
