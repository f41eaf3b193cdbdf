// Stand-in for the mod loader's folder paths (BepInEx.Paths). The host (the example or a test)
// sets them, as the loader does at its start.
namespace BepInEx
{
    public static partial class Paths
    {
        public static string ManagedPath { get; set; } = "";
        public static string ConfigPath { get; set; } = "";
    }
}
