// CmlLib.Core の MinecraftPath の代替（stubs/CmlLib: CmlLib パッケージが配布されていない環境用）
namespace CmlLib.Core
{
    public class MinecraftPath
    {
        /// <summary>
        /// This stub only stores the path; CmlLib also derives Library, Versions and Assets
        /// folders.
        /// </summary>
        public MinecraftPath(string basePath)
        {
            BasePath = basePath;
        }

        public string BasePath { get; }
    }
}
