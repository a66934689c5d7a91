// CmlLib.Core.ProcessBuilder の MLaunchOption の代替（stubs/CmlLib: CmlLib パッケージが配布されていない環境用）
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder
{
    public class MLaunchOption
    {
        public MSession? Session { get; set; }
        public int MaximumRamMb { get; set; }
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
        public string? GameLauncherName { get; set; }
        public string? GameLauncherVersion { get; set; }
        public string? JavaPath { get; set; }
    }
}
