using System;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Thrown when a local material database file is missing, unreadable or corrupt.
    /// Callers must surface this as a blocking dialog rather than continuing with,
    /// for example, an empty NMD database.
    ///
    /// One distribution delivered the renovation-thesis cost catalogue but not the
    /// NMD hierarchy it depends on. The service then returned nothing for every NMD
    /// code, every element fell through to the generic cost estimate, and the
    /// metadata still advertised the full NMD database. The analysis looked
    /// complete and was meaningless.
    /// </summary>
    public class MaterialDatabaseUnavailableException : Exception
    {
        /// <summary>
        /// The inner exception, when given, carries the read or parse failure behind the missing
        /// database. It may be left null when the file is simply absent.
        /// </summary>
        public MaterialDatabaseUnavailableException(string message, Exception inner = null)
            : base(message, inner)
        {
        }
    }
}
