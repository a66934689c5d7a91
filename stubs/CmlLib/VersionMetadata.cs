// CmlLib.Core のバージョン一覧の項目の代替（stubs/CmlLib: CmlLib パッケージが配布されていない環境用）
namespace CmlLib.Core.Version
{
    public class VersionMetadata
    {
        public VersionMetadata(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
