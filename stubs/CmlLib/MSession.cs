// CmlLib.Core.Auth の MSession の代替（stubs/CmlLib: CmlLib パッケージが配布されていない環境用）
namespace CmlLib.Core.Auth
{
    public class MSession
    {
        public string? Username { get; set; }

        /// <summary>
        /// Sets only Username; CmlLib's own method also fills a UUID and access token.
        /// </summary>
        public static MSession CreateOfflineSession(string username)
        {
            return new MSession { Username = username };
        }
    }
}
