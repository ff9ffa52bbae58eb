// Stand-in for the game's chat command API (Vintagestory.API.Common IChatCommandApi, IChatCommand, TextCommandResult ...): only what the mod calls.
namespace Vintagestory.API.Common
{
    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public partial interface IChatCommandApi
    {
        IChatCommand Create(string name);
    }

    public partial interface IChatCommand
    {
        IChatCommand WithDescription(string description);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand BeginSubCommand(string name);
        IChatCommand EndSubCommand();
        IChatCommand HandleWith(OnCommandDelegate handler);
    }

    public partial class Caller
    {
        public IPlayer Player;
    }

    public partial class TextCommandCallingArgs
    {
        public Caller Caller;
    }

    public enum EnumCommandStatus
    {
        Success,
        Error
    }

    public partial class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;

        /// <summary>
        /// The data argument is dropped here; the game's result keeps it in its Data field.
        /// </summary>
        public static TextCommandResult Success(string message = "", object data = null)
            => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message };

        /// <summary>
        /// The errorCode argument is likewise dropped; the game keeps it in ErrorCode.
        /// </summary>
        public static TextCommandResult Error(string message, string errorCode = "")
            => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message };
    }

    public static partial class Privilege
    {
        public static string controlserver = "controlserver";
    }
}
