using System;
using System.Threading;
using System.Threading.Tasks;
using DalmeZa;
using Newtonsoft.Json;

namespace BrasaVan.Revit.Updates
{
    internal static partial class ReleaseNotesClient
    {
        /// <summary>
        /// The notes for the channel, fetched from the release folder beside the update manifest and
        /// saved as the offline copy; when the fetch fails, the last saved copy with offline = true
        /// (null when there is none). The engine address and key are kept for the window's caller; the
        /// public release folder needs neither.
        /// </summary>
        internal static async Task<(ReleaseNotesData Data, bool Offline)> LoadAsync(string baseUrl, string apiKey, bool beta, CancellationToken ct = default)
        {
            try
            {
                var data = await LoadFromBlobAsync(beta, ct).ConfigureAwait(false);
                if (data != null)
                {
                    SaveCache(JsonConvert.SerializeObject(data));
                    return (data, false);
                }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                DortaRex.Instance?.Info("Release notes fetch failed, using the saved copy: " + ex.Message);
            }
            return (LoadCache(), true);
        }
    }
}
