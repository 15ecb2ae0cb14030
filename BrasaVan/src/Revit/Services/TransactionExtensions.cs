using Autodesk.Revit.DB;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// Starts a transaction with the add-in's failures preprocessor and
    /// without forced modal failure handling, so warnings do not show dialogs.
    /// </summary>
    public static class TransactionExtensions
    {
        public static TransactionStatus StartSilent(this Transaction tx)
        {
            FailureHandlingOptions options = tx.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(new BrasaVanFailureProcessor());
            options.SetForcedModalHandling(false);
            // Failures are not kept once the transaction rolls back.
            options.SetClearAfterRollback(true);
            tx.SetFailureHandlingOptions(options);
            // The caller must check the returned status.
            return tx.Start();
        }
    }
}
