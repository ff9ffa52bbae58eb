// Stand-in for the game's client settings (Vintagestory.API.Client.ISettings): only what the mod calls.
namespace Vintagestory.API.Client
{
    public partial interface ISettings
    {
        ISettingsClass<float> Float { get; }
    }

    public partial interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
    }
}
