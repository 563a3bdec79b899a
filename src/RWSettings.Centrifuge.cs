// Reads GameData/RealWindows/settings.cfg. Defaults live here; delete or comment
// a line out to keep that default.
namespace RealWindows
{
    /// <summary>
    /// Static store for the add-on's tunables. Every field keeps its default unless settings.cfg
    /// supplies a value that parses, so a missing or malformed entry never blanks a setting.
    /// </summary>
    public static partial class RWSettings
    {
        public static bool centrifugeDeployTwist = false;
    }
}
