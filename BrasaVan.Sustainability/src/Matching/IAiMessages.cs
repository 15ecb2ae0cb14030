using System.Threading;
using System.Threading.Tasks;

namespace BrasaVan.Sustainability.Matching
{
    /// <summary>A language model answering one system + user prompt with text.</summary>
    public interface IAiMessages
    {
        string Model { get; }

        Task<string> CompleteAsync(string system, string user, CancellationToken ct);
    }
}
