using MioModLoader;

namespace MioModdingApi
{
    /// <summary>
    /// The API's mod. The loader calls Init, which registers the API's own options page and applies
    /// the hooks.
    /// </summary>
    public class MioModdingApi : Mod
    {
        public static MioModdingApi? Instance { get; private set; }

        public override void Init()
        {
            Instance = this;
            ApiOptions.Register(this);
            GameLogFile.ApplyHooks();
            ModMenu.ApplyHooks();
            ApiOptions.ApplyHooks();
        }
    }
}
