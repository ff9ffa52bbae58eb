// Stand-in for the game's Vintagestory.API.Common.IGameCalendar: only what the mod calls.
namespace Vintagestory.API.Common
{
    public partial interface IGameCalendar
    {
        double TotalDays { get; }
        double TotalHours { get; }
        float SpeedOfTime { get; }
        float CalendarSpeedMul { get; }
    }
}
