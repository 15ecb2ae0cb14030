/*
 * Looks up a registered command by name and prepares it with the caller's JSON input and analysis
 * context before returning it.
 */
using Newtonsoft.Json.Linq;
using BrasaVan.Sustainability.Contracts.Api.V2;

namespace BrasaVan.AI.Commands
{
    public class CommandDispatcher
    {
        public CommandRegistry Registry { get; }
        public CommandDispatcher(CommandRegistry registry) => Registry = registry;
        public bool Prepare(string name, JObject input, UnifiedAnalysisResponse context, out IRevitAICommand cmd)
        {
            // An unknown name returns false with cmd left null, and Prepare is not called.
            if (!Registry.TryGet(name, out cmd)) return false; cmd.Prepare(input, context); return true;
        }
    }
}
