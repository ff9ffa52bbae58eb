// Stand-in for the game: one side's chat commands, a plain registry of commands with sub-commands, privileges and handlers.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.Host
{
    public partial class HostChatCommands : IChatCommandApi
    {
        public readonly Dictionary<string, HostChatCommand> Commands = new(StringComparer.OrdinalIgnoreCase);

        public IChatCommand Create(string name) => Commands[name] = new HostChatCommand(name, null);

        // "/name sub ... args": the deepest sub-command the words name; each level's privilege must be held.
        public TextCommandResult Execute(string line, IPlayer caller)
        {
            var words = line.TrimStart('/', '.').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !Commands.TryGetValue(words[0], out var command)) return TextCommandResult.Error("Unknown command " + line, "unknown");
            for (int i = 1; ; i++)
            {
                if (command.Privilege != null && caller?.HasPrivilege(command.Privilege) != true) return TextCommandResult.Error("No privilege to run /" + command.Name, "noprivilege");
                if (i >= words.Length || !command.Subs.TryGetValue(words[i], out var sub)) break;
                command = sub;
            }
            // The handler's args carry only the caller here; the game also parses the words after
            // the command through the command's argument parsers.
            return command.Handler?.Invoke(new TextCommandCallingArgs { Caller = new Caller { Player = caller } })
                ?? TextCommandResult.Error("No handler for /" + command.Name, "nohandler");
        }
    }

    public partial class HostChatCommand : IChatCommand
    {
        public readonly string Name;
        public readonly HostChatCommand Parent;
        public readonly Dictionary<string, HostChatCommand> Subs = new(StringComparer.OrdinalIgnoreCase);
        public string Privilege;
        public OnCommandDelegate Handler;

        public HostChatCommand(string name, HostChatCommand parent)
        {
            Name = name;
            Parent = parent;
        }

        /// <summary>
        /// The description is dropped in this stub, unlike the game, which keeps it and shows it in
        /// the command's help.
        /// </summary>
        public IChatCommand WithDescription(string description) => this;
        public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
        public IChatCommand BeginSubCommand(string name) => Subs[name] = new HostChatCommand(name, this);
        public IChatCommand EndSubCommand() => Parent;
        public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
    }
}
