/*
 * Handles the failure messages Revit raises while a transaction commits, so no dialog waits for
 * input. Warnings are deleted and errors are resolved, each logged through DortaRex first. The
 * return value tells Revit to commit, roll back, or fall back to its own handling.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DalmeZa;

namespace BrasaVan.Revit.Services
{
    /// <summary>
    /// Dismisses warnings and resolves errors silently so the headless job pipeline
    /// does not hang on Revit's blocking failure dialog.
    /// </summary>
    public sealed class BrasaVanFailureProcessor : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
        {
            try
            {
                IList<FailureMessageAccessor> failures = accessor.GetFailureMessages();
                // With no messages there is nothing to handle, so Revit is told to carry on
                // unchanged.
                if (failures == null || failures.Count == 0)
                    return FailureProcessingResult.Continue;

                bool unresolvedError = false;
                // Messages of any other severity match neither branch, are left in place, and do
                // not change the result.
                foreach (FailureMessageAccessor msg in failures)
                {
                    FailureSeverity sev = msg.GetSeverity();
                    if (sev == FailureSeverity.Warning)
                    {
                        DortaRex.Instance.Info($"[FailureProcessor] Dismissed warning: {msg.GetDescriptionText()}");
                        accessor.DeleteWarning(msg);
                    }
                    else if (sev == FailureSeverity.Error)
                    {
                        DortaRex.Instance.Warn($"[FailureProcessor] Resolving error: {msg.GetDescriptionText()}");
                        try
                        {
                            accessor.ResolveFailure(msg);
                        }
                        catch
                        {
                            // One error that cannot be resolved is enough to roll back the whole
                            // transaction, even when every other message was handled.
                            accessor.DeleteAllWarnings();
                            unresolvedError = true;
                        }
                    }
                }

                // The transaction is committed once every failure has been dismissed or resolved;
                // an error that could not be resolved rolls the transaction back.
                if (unresolvedError)
                {
                    DortaRex.Instance.Warn("[FailureProcessor] Unresolvable error, rolling back transaction.");
                    return FailureProcessingResult.ProceedWithRollBack;
                }
                return FailureProcessingResult.ProceedWithCommit;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Warn($"[FailureProcessor] Preprocessor threw, falling back: {ex.Message}");
                // Continue hands the messages back to Revit's normal failure processing instead of
                // committing or rolling back.
                return FailureProcessingResult.Continue;
            }
        }
    }
}
