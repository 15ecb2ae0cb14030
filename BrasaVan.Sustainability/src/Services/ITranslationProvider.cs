using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Sustainability.Services
{
    /// <summary>
    /// Translates material names and words into English; one result per input, index for index.
    /// </summary>
    public interface ITranslationProvider
    {
        Task<IReadOnlyList<TextTranslation>> TranslateWordsAsync(
            IReadOnlyList<(string Word, string InName)> words, string marketLanguage, CancellationToken ct);

        Task<IReadOnlyList<TextTranslation>> TranslateNamesAsync(
            IReadOnlyList<string> names, string marketLanguage, CancellationToken ct);
    }
}
