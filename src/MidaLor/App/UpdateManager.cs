/*
 * Checks an update server's version.json against the running assembly's version and, when asked
 * to, downloads and starts the newer installer. CheckForUpdateAsync fetches the JSON into
 * UpdateInfo and returns it only when its version parses higher. CheckAndNotifyUpdateAsync builds
 * on it: it requires HTTPS for both URLs, saves the installer in the temp folder, starts it
 * through the shell and shuts the WPF application down. Any exception in that flow, including
 * network errors and unparsable versions, ends in an error message box and is not rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;

namespace MidaLor
{
    public class UpdateInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        [JsonPropertyName("releaseNotes")]
        public string ReleaseNotes { get; set; } = string.Empty;

        [JsonPropertyName("isCritical")]
        public bool IsCritical { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = string.Empty;
    }

    public class UpdateManager
    {
        private readonly string versionUrl;

        public UpdateManager(string serverUrl)
        {
            versionUrl = $"{serverUrl.TrimEnd('/')}/version.json";
        }

        // 更新サーバーの version.json が実行中のバージョンより新しければ返す
        public async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            using var client = new HttpClient();
            // A non-success status such as 404 makes GetFromJsonAsync throw HttpRequestException,
            // which the tests rely on; a literal JSON null body gives null here.
            var info = await client.GetFromJsonAsync<UpdateInfo>(versionUrl);
            var currentVersion = typeof(UpdateManager).Assembly.GetName().Version;
            return info != null && Version.Parse(info.Version) > currentVersion ? info : null;
        }

        public async Task CheckAndNotifyUpdateAsync()
        {
            try
            {
                var updateInfo = await CheckForUpdateAsync();
                if (updateInfo == null)
                {
                    MessageBox.Show("ランチャーは最新バージョンです。", "アップデート", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // 改ざんされたインストーラーを実行しないよう、HTTPS で取得した更新情報とインストーラーだけを使う
                if (new Uri(versionUrl).Scheme != Uri.UriSchemeHttps || new Uri(updateInfo.DownloadUrl).Scheme != Uri.UriSchemeHttps)
                {
                    throw new InvalidOperationException("更新サーバーとインストーラーのURLは https:// である必要があります。");
                }

                // インストーラーを一時フォルダにダウンロード
                var installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(updateInfo.DownloadUrl).LocalPath));
                using (var client = new HttpClient())
                {
                    // The whole installer is held in memory as one byte array before it is
                    // written.
                    await File.WriteAllBytesAsync(installerPath, await client.GetByteArrayAsync(updateInfo.DownloadUrl));
                }

                MessageBox.Show($"バージョン {updateInfo.Version} のインストーラーを起動します。\nランチャーは終了します。",
                    "アップデート", MessageBoxButton.OK, MessageBoxImage.Information);
                // UseShellExecute lets the shell open the file by its association instead of
                // requiring a directly executable path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true
                });
                // The launcher does not wait for the installer; it exits as soon as Process.Start
                // returns.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"アップデートに失敗しました：\n{ex.Message}",
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
