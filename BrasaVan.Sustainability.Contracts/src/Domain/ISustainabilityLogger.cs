using System;

namespace BrasaVan.Sustainability.Contracts.Domain
{
    /// <summary>
    /// Host-neutral logging abstraction. The calculation module never references
    /// Revit or SolidWorks logging; each host implements this interface to route
    /// messages to its own inspector surface.
    /// </summary>
    public interface ISustainabilityLogger
    {
        void Info(string message);
        void Warn(string message);
        /// <summary>
        /// The exception is optional, so implementations must accept null.
        /// </summary>
        void Error(string message, Exception ex = null);
    }

    /// <summary>Silent default for callers that have no logger wired yet.</summary>
    public sealed class NullSustainabilityLogger : ISustainabilityLogger
    {
        /// <summary>
        /// It has no fields, so one shared instance serves every caller.
        /// </summary>
        public static readonly NullSustainabilityLogger Instance = new NullSustainabilityLogger();
        public void Info(string message) { }
        public void Warn(string message) { }
        public void Error(string message, Exception ex = null) { }
    }
}
