// CmlLib.Core.Auth.Microsoft の JELoginHandler の代替（stubs/CmlLib: CmlLib パッケージが配布されていない環境用）
// Microsoft のサインインサービスは再現しない。このコンピューターのユーザー名でセッションを返すだけの代替。
using System;
using System.Threading.Tasks;

namespace CmlLib.Core.Auth.Microsoft
{
    public static class JELoginHandlerBuilder
    {
        public static JELoginHandler BuildDefault()
        {
            return new JELoginHandler();
        }
    }

    public class JELoginHandler
    {
        public Task<MSession> Authenticate()
        {
            // Sets only Username; real sign-in also returns an access token and UUID.
            return Task.FromResult(new MSession { Username = Environment.UserName });
        }
    }
}
