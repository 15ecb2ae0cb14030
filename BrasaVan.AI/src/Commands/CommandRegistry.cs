/*
 * Stores commands under the CommandName each one reports, so the dispatcher finds a command by
 * that same name.
 */
using System.Collections.Generic;

namespace BrasaVan.AI.Commands
{
    public class CommandRegistry
    {
        private readonly Dictionary<string, IRevitAICommand> _commands = new Dictionary<string, IRevitAICommand>();

        /// <summary>
        /// Registering another command with the same name replaces the earlier one.
        /// </summary>
        public void Register(IRevitAICommand cmd) => _commands[cmd.CommandName] = cmd;
        public bool TryGet(string name, out IRevitAICommand cmd) => _commands.TryGetValue(name, out cmd);
        public System.Collections.Generic.IEnumerable<IRevitAICommand> All => _commands.Values;
    }
}
