// Stand-in for the game's Vintagestory.API.Common.ILogger: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial interface ILogger
    {
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Error(string format, params object[] args);
        void Debug(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
        void Audit(string format, params object[] args);
    }
}
