/*
 * Describes a command that offers a tool definition, is prepared with JSON input and analysis
 * context, and returns its result as a JSON string.
 */
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.AI.Commands
{
    public interface IRevitAICommand
    {
        string CommandName { get; }
        string Description { get; }
        JObject ToolDefinition { get; }
        void Prepare(JObject input, UnifiedAnalysisResponse context);
        string GetResultJson();
    }
}
