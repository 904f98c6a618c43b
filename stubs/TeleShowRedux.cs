// Stand-in for the TeleShowRedux mod (com.Pipman3000.TeleShowRedux), whose own teleporter indicator can
// be set to always show; LocaterFix reads that setting.
using BepInEx;

namespace TeleShowRedux
{
    [BepInPlugin("com.Pipman3000.TeleShowRedux", "TeleShowRedux", "1.0.0")]
    public sealed class TeleShowReduxPlugin : BaseUnityPlugin
    {
        private void Awake() => Config.Bind("General", "Always Show", false, "Always show the teleporter indicator.");
    }
}
