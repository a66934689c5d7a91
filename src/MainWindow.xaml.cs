/*
 * Runs the launcher's main window: sign-in, keeping the modpack in the game folder up to date,
 * installing a Fabric loader profile and starting the game. The constructor sets up the folder
 * paths and loads the settings and stats JSON files. It then starts update checks and login-cache
 * checks without awaiting them. The button handlers share the session, settings and stats fields.
 * Launch runs in order: modpack check, version choice or Fabric install, game file install, then
 * process start. A background wait on the game process adds the session's minutes to the stats
 * when the game exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Version;
using CmlLib.Core.Auth.Microsoft;

namespace MidaLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// WinINet export, used only by ClearMicrosoftLoginCache to end the WinINet browser
        /// session; a failure comes back as a false result, not as an exception.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Option value passed to InternetSetOption; with a null handle and a null buffer it asks
        /// WinINet to end the browser session and drop its session cookies.
        /// </summary>
        private const int INTERNET_OPTION_END_BROWSER_SESSION = 42;

        /// <summary>
        /// Root folder for the game, the launcher's JSON files and crash reports; the other paths
        /// below are built from it and the constructor creates it.
        /// </summary>
        private readonly string gamePath;
        private readonly string loginCachePath;
        private readonly string settingsPath;
        private readonly string statsPath;
        private readonly string crashLogPath;
        /// <summary>
        /// Null means nobody is signed in; BtnLaunch_Click refuses to start until a Microsoft or
        /// offline login sets it, and logout resets it.
        /// </summary>
        private MSession? session;
        /// <summary>
        /// Rebuilt on every login attempt and on logout, so each sign-in starts from a new handler.
        /// </summary>
        private JELoginHandler loginHandler;
        /// <summary>
        /// Fixed at construction from the modifier keys held while the window opens; it decides
        /// whether the offline login or the settings button is shown.
        /// </summary>
        private bool isDeveloperMode = false;
        /// <summary>
        /// Last started game process; MonitorMinecraftProcessAsync waits on it to work out play
        /// time.
        /// </summary>
        private Process? minecraftProcess;
        private LauncherSettings settings = new LauncherSettings();
        /// <summary>
        /// Counters shown in the stats box; they are saved to statsPath after each change that
        /// counts.
        /// </summary>
        private PlayStats stats = new PlayStats();
        /// <summary>
        /// Stays null if construction in InitializeUpdateManager throws, and the startup update
        /// check then does nothing.
        /// </summary>
        private UpdateManager? updateManager;

        public MainWindow()
        {
            // XAML controls must exist before the code below sets their visibility and text.
            InitializeComponent();
            
            // 開発者モードの検出（Shift または Ctrl キーを押しながら起動）
            isDeveloperMode = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Either Shift or Ctrl held while the window is created turns developer mode on.
            if (!isDeveloperMode)
            {
                isDeveloperMode = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            }
            
            // Every launcher file lives under a folder in the roaming application data folder;
            // CreateDirectory does nothing if it already exists.
            gamePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Jalmevio"
            );
            Directory.CreateDirectory(gamePath);
            
            // These paths must be set before LoadSettings and LoadStats run below, since both read
            // them.
            loginCachePath = Path.Combine(gamePath, "login_cache.json");
            settingsPath = Path.Combine(gamePath, "settings.json");
            statsPath = Path.Combine(gamePath, "stats.json");
            crashLogPath = Path.Combine(gamePath, "crash_reports");
            Directory.CreateDirectory(crashLogPath);

            // Built once so the field is never null; BtnLogin_Click replaces it before each
            // authentication anyway.
            loginHandler = JELoginHandlerBuilder.BuildDefault();

            // Settings must load before InitializeUpdateManager, which reads the update server URL
            // from them.
            LoadSettings();
            LoadStats();

            // 開発者モードの表示
            if (isDeveloperMode)
            {
                Title = "🛠️ MidaLor - 開発者モード";
                BtnOfflineLogin.Visibility = Visibility.Visible;
                BtnSettings.Visibility = Visibility.Collapsed;
                UpdateStatus("🛠️ 開発者モードが有効です（オフラインログイン可能）");
            }
            else
            {
                BtnOfflineLogin.Visibility = Visibility.Collapsed;
                BtnSettings.Visibility = Visibility.Visible;
            }

            // バージョン表示を設定
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null && version.Major > 0)
            {
                TxtVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
            }
            else
            {
                var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(fileVersion.FileVersion))
                {
                    TxtVersion.Text = $"v{fileVersion.FileVersion}";
                }
                else
                {
                    TxtVersion.Text = "v1.0.0";
                }
            }

            // アップデートマネージャーを初期化
            InitializeUpdateManager();

            // These calls are not awaited: each runs up to its first await here, and the rest
            // continues later on the UI thread while the window is showing.
            LoadNewsAsync();
            UpdateStatsDisplay();
            LoadLoginCacheAsync();
            CheckForUpdatesOnStartupAsync();
        }

        /// <summary>
        /// Uses the configured server URL when it is set and a built-in address otherwise; any
        /// exception leaves the previous updateManager value in place.
        /// </summary>
        private void InitializeUpdateManager()
        {
            try
            {
                // 設定から更新サーバーURLを取得
                var serverUrl = settings.UpdateServerUrl;
                // IsNullOrWhiteSpace treats an empty or blank setting as unset, so the built-in
                // address is used.
                if (!string.IsNullOrWhiteSpace(serverUrl))
                {
                    updateManager = new UpdateManager(serverUrl);
                }
                else
                {
                    // デフォルトのサーバーURLを使用
                    updateManager = new UpdateManager("https://updates.example/launcher");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits two seconds after startup, asks the update manager for newer version info, and
        /// shows a Yes/No prompt; any failure is swallowed.
        /// </summary>
        private async Task CheckForUpdatesOnStartupAsync()
        {
            try
            {
                // Null when InitializeUpdateManager failed, so no check is made.
                if (updateManager == null) return;

                // 起動から2秒後に更新確認
                await Task.Delay(2000);

                // A null result means no update is offered and nothing is shown.
                var updateInfo = await updateManager.CheckForUpdateAsync();
                if (updateInfo != null)
                {
                    // Critical updates get a warning icon and an extra line in the message; others
                    // get an information icon.
                    Dispatcher.Invoke(() =>
                    {
                        var result = MessageBox.Show(
                            $"新しいバージョンが利用可能です！\n\n" +
                            $"最新バージョン: {updateInfo.Version}\n\n" +
                            $"【更新内容】\n{updateInfo.ReleaseNotes}\n\n" +
                            $"今すぐアップデートしますか？\n\n" +
                            (updateInfo.IsCritical ? "⚠️ この更新は重要です。できるだけ早くアップデートしてください。" : ""),
                            "アップデート通知",
                            MessageBoxButton.YesNo,
                            updateInfo.IsCritical ? MessageBoxImage.Warning : MessageBoxImage.Information);

                        if (result == MessageBoxResult.Yes)
                        {
                            // The returned task is discarded, so the dialog closes without waiting
                            // for it and its exceptions are not observed here.
                            _ = updateManager.CheckAndNotifyUpdateAsync();
                        }
                    });
                }
            }
            catch (Exception)
            {
                // 起動時の更新確認エラーは無視（ネットワークエラーなど）
            }
        }

        /// <summary>
        /// A missing file is replaced by defaults that are written to disk. A file that fails to
        /// read or parse gives a warning and defaults, and the file is left as it was.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath);
                    // A JSON literal null deserializes to null and falls back to defaults.
                    settings = JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();
                }
                else
                {
                    // Writes the defaults so the settings file exists after the first run.
                    settings = new LauncherSettings();
                    SaveSettings();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"設定の読み込みに失敗しました：\n{ex.Message}\n\nデフォルト設定を使用します。", 
                    "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Defaults are used in memory only; SaveSettings is not called here, so the
                // unreadable file stays until settings are saved.
                settings = new LauncherSettings();
            }
        }

        /// <summary>
        /// Writes the whole settings object as indented JSON, replacing the file; failures are
        /// reported in a message box.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions 
                { 
                    WriteIndented = true 
                });
                File.WriteAllText(settingsPath, json);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"設定の保存に失敗しました：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same pattern as LoadSettings, but any read or parse failure is silent and starts from
        /// empty stats.
        /// </summary>
        private void LoadStats()
        {
            try
            {
                if (File.Exists(statsPath))
                {
                    var json = File.ReadAllText(statsPath);
                    stats = JsonSerializer.Deserialize<PlayStats>(json) ?? new PlayStats();
                }
                else
                {
                    stats = new PlayStats();
                    SaveStats();
                }
            }
            catch (Exception)
            {
                // Unreadable stats reset to zero in memory; the next SaveStats call overwrites the
                // old file.
                stats = new PlayStats();
            }
        }

        /// <summary>
        /// Called after every change to stats; errors are ignored so a stats write never interrupts
        /// a launch.
        /// </summary>
        private void SaveStats()
        {
            try
            {
                var json = JsonSerializer.Serialize(stats, new JsonSerializerOptions 
                { 
                    WriteIndented = true 
                });
                File.WriteAllText(statsPath, json);
            }
            catch (Exception)
            {
                // 統計情報の保存失敗は静かに無視
            }
        }

        /// <summary>
        /// Builds the stats text from launch count, total minutes and modpack version, adding the
        /// last launch time only when one is recorded.
        /// </summary>
        private void UpdateStatsDisplay()
        {
            try
            {
                var launchText = $"起動回数: {stats.LaunchCount}回";
                var timeText = $"プレイ時間: {stats.TotalPlayTimeMinutes}分";
                var versionText = string.IsNullOrEmpty(stats.ModpackVersion) 
                    ? "ModPack: 未確認" 
                    : $"ModPack: {stats.ModpackVersion}";
                
                TxtStats.Text = $"{launchText}\n{timeText}\n{versionText}";
                
                // LastLaunchDate is null until the first launch, so the line is left out before
                // then.
                if (stats.LastLaunchDate.HasValue)
                {
                    TxtStats.Text += $"\n最終起動: {stats.LastLaunchDate.Value:MM/dd HH:mm}";
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Shows fixed welcome text; nothing is fetched. The method returns a completed Task so it
        /// matches the async call pattern in the constructor.
        /// </summary>
        private Task LoadNewsAsync()
        {
            try
            {
                string news = "🎮 Jalmevio Launcherへようこそ！\nModPackを更新して最新の内容をお楽しみください。\n問題が発生した場合は、ログアウト後に再ログインしてみてください。";
                TxtNews.Text = news;
            }
            catch (Exception)
            {
                TxtNews.Text = "お知らせの読み込みに失敗しました。";
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the exception message, stack trace and assembly version as JSON into
        /// crash_reports. The file name carries the time to the second, e.g.
        /// crash_yyyyMMdd_HHmmss.json.
        /// </summary>
        private void SaveCrashReport(Exception ex, string context)
        {
            try
            {
                var report = new CrashReport
                {
                    Timestamp = DateTime.Now,
                    ErrorMessage = ex.Message,
                    StackTrace = ex.StackTrace ?? string.Empty,
                    Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown"
                };

                // WriteAllText overwrites, so a report written in the same second as an earlier
                // one takes its file name.
                var filename = $"crash_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                var filepath = Path.Combine(crashLogPath, filename);
                var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filepath, json);
            }
            catch (Exception)
            {
                // クラッシュレポートの保存失敗は静かに無視
            }
        }

        /// <summary>
        /// Checks only whether a username from an earlier login was stored and updates the status
        /// text. No session is restored, so the user must sign in again.
        /// </summary>
        private async Task LoadLoginCacheAsync()
        {
            try
            {
                // ログイン情報ファイルの存在を確認するのみ（復元処理は実行しない）
                if (File.Exists(loginCachePath))
                {
                    UpdateStatus("ログイン情報を読み込んでいます...");

                    // The cache file holds only the plain username text written by BtnLogin_Click,
                    // not tokens.
                    var cachedUsername = await File.ReadAllTextAsync(loginCachePath);
                    if (!string.IsNullOrEmpty(cachedUsername))
                    {
                        try
                        {
                            UpdateStatus("前回のログイン情報が見つかりました。再ログインしてください。");
                        }
                        catch
                        {
                            UpdateStatus("ログイン情報の復元に失敗しました");
                        }
                    }
                }
                else
                {
                    // With no cache file the status reads ready; an existing but empty file leaves
                    // the loading message in place.
                    UpdateStatus("準備完了");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ログイン情報の読み込みに失敗しました：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs an interactive Microsoft sign-in, stores the username on success and switches the
        /// buttons to the signed-in state; the login button is re-enabled in every case.
        /// </summary>
        private async void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled during authentication so a second click cannot start a parallel
                // sign-in.
                BtnLogin.IsEnabled = false;
                UpdateStatus("Microsoftアカウントでログイン中...");

                // ログインハンドラーを作り直して新規ログイン
                loginHandler = JELoginHandlerBuilder.BuildDefault();
                
                // A new handler was built just before this call, so any state left by an earlier
                // handler instance is not reused.
                session = await loginHandler.Authenticate();

                // A session without a username is treated as failure, so nothing is cached and
                // launch stays disabled.
                if (session != null && !string.IsNullOrEmpty(session.Username))
                {
                    // ログイン成功時のみ、login_cache.jsonファイルにユーザー名を保存
                    // これにより次回のアプリ起動時に「前回のログイン情報」があることを示す
                    await File.WriteAllTextAsync(loginCachePath, session.Username);
                    
                    // ユーザー名をUIに即座に表示（ファイルをまたぐことなく）
                    TxtUsername.Text = $"ようこそ、{session.Username}さん";
                    BtnLogin.Visibility = Visibility.Collapsed;
                    BtnLaunch.IsEnabled = true;
                    BtnLogout.Visibility = Visibility.Visible;
                    UpdateStatus($"ログインに成功しました");
                }
                else
                {
                    UpdateStatus("ログインに失敗しました");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ログインに失敗しました：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateStatus("ログインエラー");
            }
            finally
            {
                BtnLogin.IsEnabled = true;
            }
        }

        /// <summary>
        /// After confirmation, drops the session, deletes the username cache and known token
        /// caches, and rebuilds the login handler. The next sign-in then starts fresh.
        /// </summary>
        private void BtnLogout_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = MessageBox.Show("ログアウトしますか？\n\nログイン情報が削除されます。", 
                    "ログアウト確認", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    // Clearing the session first means BtnLaunch_Click refuses to start even if a
                    // later step here throws.
                    session = null;
                    
                    // ログイン情報ファイルを完全に削除（次回は新規ログイン）
                    if (File.Exists(loginCachePath))
                    {
                        // Removing this file makes LoadLoginCacheAsync report ready instead of a
                        // previous login on the next start.
                        File.Delete(loginCachePath);
                    }
                    
                    // Microsoftログインキャッシュも削除
                    ClearMicrosoftLoginCache();
                    
                    // 新しいJELoginHandlerを作成（キャッシュクリアを確実に）
                    loginHandler = JELoginHandlerBuilder.BuildDefault();
                    
                    TxtUsername.Text = "ログインしていません";
                    BtnLogin.Visibility = Visibility.Visible;
                    BtnLaunch.IsEnabled = false;
                    BtnLogout.Visibility = Visibility.Collapsed;
                    UpdateStatus("ログアウトしました");
                    MessageBox.Show("ログアウトしました。\n\n次回ログイン時は新しいログイン画面が表示されます。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ログアウトに失敗しました：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Best-effort sweep: ends the WinINet session, then deletes a fixed list of candidate
        /// cache folders and token files. Each step fails on its own without stopping the rest.
        /// </summary>
        private void ClearMicrosoftLoginCache()
        {
            try
            {
                // ブラウザセッションをクリア
                try
                {
                    // The bool result is not checked, so the status message is shown whether or
                    // not WinINet accepted the option.
                    InternetSetOption(IntPtr.Zero, INTERNET_OPTION_END_BROWSER_SESSION, IntPtr.Zero, 0);
                    UpdateStatus("ブラウザセッションをクリアしました");
                }
                catch (Exception)
                {
                    // ブラウザセッションのクリアに失敗した場合は無視して続行
                }
                
                // CmlLib.Coreの複数の可能性のあるキャッシュディレクトリを削除
                var localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Candidates cover the local and roaming app data folders plus the game folder; a
                // missing path is skipped.
                var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                
                var cachePaths = new[]
                {
                    Path.Combine(localAppDataPath, "CmlLib", "oauth"),
                    Path.Combine(localAppDataPath, "CmlLib", "auth"),
                    Path.Combine(appDataPath, "CmlLib", "oauth"),
                    Path.Combine(appDataPath, "CmlLib", "auth"),
                    Path.Combine(gamePath, "oauth"),
                    Path.Combine(gamePath, "auth")
                };

                // Each deletion sets the status line, which replaces the previous text, so only
                // the last message stays visible.
                foreach (var cachePath in cachePaths)
                {
                    if (Directory.Exists(cachePath))
                    {
                        try
                        {
                            // Recursive delete removes the folder and everything in it; a locked
                            // file makes this one folder fail and the loop moves on.
                            Directory.Delete(cachePath, true);
                            UpdateStatus($"キャッシュを削除しました: {cachePath}");
                        }
                        catch (Exception)
                        {
                            // ディレクトリクリアに失敗した場合は無視して続行
                        }
                    }
                }
                
                // アカウント情報ファイルも削除
                var accountPaths = new[]
                {
                    Path.Combine(gamePath, "microsoft_token.json"),
                    Path.Combine(gamePath, "ms_token.json"),
                    Path.Combine(gamePath, ".ms_token"),
                    Path.Combine(gamePath, "cml_accounts.json"),
                    Path.Combine(appDataPath, ".minecraft", "cml_accounts.json"),
                    Path.Combine(appDataPath, ".minecraft", "microsoft_token.json"),
                    Path.Combine(appDataPath, ".minecraft", "ms_token.json")
                };

                // Same skip-on-failure rule as the folders above, applied file by file.
                foreach (var accountPath in accountPaths)
                {
                    if (File.Exists(accountPath))
                    {
                        try
                        {
                            File.Delete(accountPath);
                            UpdateStatus($"アカウントファイルを削除しました: {Path.GetFileName(accountPath)}");
                        }
                        catch (Exception)
                        {
                            // ファイル削除に失敗した場合は無視して続行
                        }
                    }
                }
            }
            catch (Exception)
            {
                // キャッシュクリアに失敗しても続行
            }
        }

        /// <summary>
        /// Asks for confirmation, then forces a full modpack reinstall that deletes the four
        /// content folders first. Both update and launch buttons are disabled while it runs.
        /// </summary>
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnUpdate.IsEnabled = false;
                BtnLaunch.IsEnabled = false;

                var result = MessageBox.Show("ModPackを最新版に更新しますか？\n\n既存のmodsとconfigフォルダが上書きされます。", 
                    "ModPack更新確認", MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    UpdateStatus("ModPackを更新中...");
                    // forceDownload skips the "mods already present" shortcut and wipes mods,
                    // config, shaderpacks and resourcepacks before downloading.
                    await DownloadAndInstallModPack(gamePath, forceDownload: true);
                    MessageBox.Show("ModPackの更新が完了しました！", 
                        "更新完了", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"ModPackの更新に失敗しました：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateStatus("更新エラー");
            }
            finally
            {
                // Both buttons are re-enabled on every path, including a declined prompt or a
                // failed download.
                BtnUpdate.IsEnabled = true;
                BtnLaunch.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a small modal dialog in code for a username and creates an offline session from
        /// it; only developer mode shows this button.
        /// </summary>
        private void BtnOfflineLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // オフラインログイン用のユーザー名入力ダイアログを表示
                var usernameDialog = new Window
                {
                    Title = "オフラインログイン",
                    Width = 400,
                    Height = 200,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = this,
                    ResizeMode = ResizeMode.NoResize
                };

                var panel = new StackPanel { Margin = new Thickness(20) };
                var label = new TextBlock 
                { 
                    Text = "オフラインモード用のユーザー名を入力してください：", 
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = TextWrapping.Wrap
                };
                var textbox = new TextBox 
                { 
                    Margin = new Thickness(0, 0, 0, 20),
                    Padding = new Thickness(5),
                    FontSize = 14
                };
                var buttonPanel = new StackPanel 
                { 
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                var okButton = new Button { Content = "OK", Width = 80, Height = 30, Margin = new Thickness(0, 0, 10, 0) };
                var cancelButton = new Button { Content = "キャンセル", Width = 80, Height = 30 };

                // Setting DialogResult on a modal window already closes it and ends ShowDialog;
                // Close is also called.
                okButton.Click += (s, args) =>
                {
                    usernameDialog.DialogResult = true;
                    usernameDialog.Close();
                };

                cancelButton.Click += (s, args) =>
                {
                    usernameDialog.DialogResult = false;
                    usernameDialog.Close();
                };

                buttonPanel.Children.Add(okButton);
                buttonPanel.Children.Add(cancelButton);
                panel.Children.Add(label);
                panel.Children.Add(textbox);
                panel.Children.Add(buttonPanel);

                usernameDialog.Content = panel;
                // Gives the text box keyboard focus so typing can start at once when the dialog
                // opens.
                textbox.Focus();

                // Cancel, closing the window, or a blank or whitespace-only name all leave the
                // current session unchanged.
                if (usernameDialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(textbox.Text))
                {
                    var username = textbox.Text.Trim();
                    // Trimmed, e.g. "  Steve " becomes "Steve", before the offline session is
                    // built.
                    session = MSession.CreateOfflineSession(username);
                    TxtUsername.Text = $"ようこそ、{session.Username}さん（オフライン）";
                    BtnLogin.Visibility = Visibility.Collapsed;
                    BtnLaunch.IsEnabled = true;
                    BtnLogout.Visibility = Visibility.Visible;
                    UpdateStatus($"オフラインモードでログインしました: {username}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"オフラインログインに失敗しました：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the game folder in the shell's file browser, creating it first if it was removed
        /// after startup.
        /// </summary>
        private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Directory.Exists(gamePath))
                {
                    Directory.CreateDirectory(gamePath);
                }
                
                // UseShellExecute with a folder path lets the shell open it, since a folder cannot
                // be started as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = gamePath,
                    UseShellExecute = true,
                    Verb = "open"
                });
                UpdateStatus($"ゲームフォルダを開きました: {gamePath}");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"フォルダを開けませんでした：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens the settings dialog on the current settings. On OK, the returned settings replace
        /// them, are saved, and the update manager is rebuilt.
        /// </summary>
        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog receives the live settings object; the field is replaced only when
                // the dialog returns true.
                var settingsWindow = new SettingsWindow(settings);
                settingsWindow.Owner = this;
                
                if (settingsWindow.ShowDialog() == true)
                {
                    // Saved before InitializeUpdateManager so the file and the new update server
                    // URL match.
                    settings = settingsWindow.GetSettings();
                    SaveSettings();
                    
                    // 設定が変更されたらアップデートマネージャーを再初期化
                    InitializeUpdateManager();
                    
                    MessageBox.Show("設定を保存しました。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"設定画面の表示に失敗しました：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Full launch sequence: modpack check, Fabric version lookup or install, game file
        /// install, process start, stats update, then the configured window behaviour. Any failure
        /// writes a crash report and resets the progress display.
        /// </summary>
        private async void BtnLaunch_Click(object sender, RoutedEventArgs e)
        {
            // Checked before the try, so the buttons are not touched when nobody is signed in.
            if (session == null)
            {
                MessageBox.Show("先にログインしてください。", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Launch and login stay disabled for the whole sequence and are re-enabled in
                // finally, including after the early return for a declined fallback.
                BtnLaunch.IsEnabled = false;
                BtnLogin.IsEnabled = false;

                // MinecraftPathを使用
                var mcPath = new MinecraftPath(gamePath);

                // ModPackをダウンロードしてインストール（forceDownload の判定は内部で実施）
                await DownloadAndInstallModPack(mcPath.BasePath);

                // Minecraftランチャー初期化
                var launcher = new MinecraftLauncher(mcPath);

                // ダウンロードと解凍の進捗表示を設定
                launcher.FileProgressChanged += (o, args) =>
                {
                    // Launcher events can arrive on a background thread, so UI updates are
                    // marshalled to the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        UpdateStatus($"ファイル処理中: {args.Name} ({args.ProgressedTasks}/{args.TotalTasks})");
                    });
                };

                // Byte progress drives the progress bar only when a total size is known; a zero
                // total leaves it unchanged.
                launcher.ByteProgressChanged += (o, args) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (args.TotalBytes > 0)
                        {
                            // ProgressedBytes times 100 divided by TotalBytes, truncated:
                            // 50,000,000 of 200,000,000 bytes gives 25.
                            var percentage = (int)((args.ProgressedBytes * 100) / args.TotalBytes);
                            ProgressBar.Value = percentage;
                            TxtProgressPercent.Text = $"{percentage}%";
                            UpdateStatus($"ダウンロード中: {percentage}%");
                        }
                    });
                };

                // Minecraftバージョンを取得（Fabric優先）
                UpdateStatus("Minecraftバージョンをチェック中...");
                // Lists the versions CmlLib finds, including local profiles under the versions
                // folder such as one written by InstallFabricAsync.
                var versions = await launcher.GetAllVersionsAsync();
                
                // Fabricバージョンを優先的に検索（大文字小文字を区別しない）
                string? versionName = versions
                    .FirstOrDefault(v => v.Name.Contains("fabric", StringComparison.OrdinalIgnoreCase) && 
                                        v.Name.Contains("1.21.1"))
                    ?.Name;

                // A name matches when it contains "fabric" in any case and "1.21.1", e.g.
                // "fabric-loader-<loader>-1.21.1"; the first match in list order is used.
                // Otherwise a Fabric profile is installed.
                if (versionName == null)
                {
                    UpdateStatus("Fabric 1.21.1が見つかりませんでした。自動インストールを開始します...");
                    
                    try
                    {
                        // FabricMC APIからFabric 1.21.1をダウンロードしてインストール
                        versionName = await InstallFabricAsync(mcPath, "1.21.1");
                        UpdateStatus($"Fabric {versionName} のインストールが完了しました！");
                    }
                    catch (Exception fabricEx)
                    {
                        // Fabricのインストールに失敗してもバニラMinecraftで起動を試みる
                        UpdateStatus("Fabricインストールエラー");
                        // Any exception from InstallFabricAsync, network or JSON, ends up here;
                        // the user can continue without mods or stop.
                        var fallbackResult = MessageBox.Show(
                            $"Fabricの自動インストールに失敗しました：\n{fabricEx.Message}\n\n" +
                            "バニラ Minecraft 1.21.1 で起動しますか？\n\n" +
                            "（注意：Modsは読み込まれません）",
                            "Fabricインストールエラー", 
                            MessageBoxButton.YesNo, 
                            MessageBoxImage.Warning);
                        
                        if (fallbackResult == MessageBoxResult.No)
                        {
                            UpdateStatus("起動がキャンセルされました");
                            return;
                        }
                        
                        // Falls back to the plain version id, which InstallAsync below then
                        // installs.
                        versionName = "1.21.1";
                    }
                }
                else
                {
                    UpdateStatus($"Fabricバージョンが見つかりました: {versionName}");
                }

                UpdateStatus($"Minecraftバージョン: {versionName} を準備中...");
                // Downloads or checks the game files for the chosen version; the progress handlers
                // above report on this step.
                await launcher.InstallAsync(versionName);

                // 起動オプションを設定
                UpdateStatus("起動オプションを設定中...");
                // Window size is fixed at 1280x720; the memory limit comes from settings.
                var launchOption = new CmlLib.Core.ProcessBuilder.MLaunchOption
                {
                    Session = session,
                    MaximumRamMb = settings.MaximumRamMb,
                    ScreenWidth = 1280,
                    ScreenHeight = 720,
                    GameLauncherName = "MidaLor",
                    GameLauncherVersion = "1.0"
                };

                // Java パスが指定されている場合は設定
                if (!string.IsNullOrWhiteSpace(settings.JavaPath) && File.Exists(settings.JavaPath))
                {
                    // A configured Java path is used only if the file exists; otherwise the
                    // launcher's own Java choice applies.
                    launchOption.JavaPath = settings.JavaPath;
                }

                // プロセスを取得
                var process = await launcher.BuildProcessAsync(versionName, launchOption);

                // BuildProcessAsync above only prepares the process; it starts on the Start call
                // below.
                UpdateStatus("Minecraftを起動しています...");
                
                // プロセスを保持
                minecraftProcess = process;

                // Kept in the field before starting so the monitor below waits on this exact
                // process.
                process.Start();

                // 起動回数・最終起動日時を更新（プレイ時間はゲーム終了後に加算）
                stats.LaunchCount++;
                // CurrentSessionStart marks when this run began; MonitorMinecraftProcessAsync
                // turns it into minutes when the game exits.
                stats.LastLaunchDate = DateTime.Now;
                stats.CurrentSessionStart = DateTime.Now;
                SaveStats();
                // The monitor call after this is not awaited, so the handler finishes while the
                // wait for exit runs in the background.
                UpdateStatsDisplay();

                // プロセス監視を開始
                MonitorMinecraftProcessAsync();

                // 起動時の動作設定に応じて処理
                switch (settings.LauncherBehavior)
                {
                    // Minimize keeps the window and its exit monitor alive, and resets the
                    // progress display as KeepOpen does.
                    case LauncherBehavior.Minimize:
                        WindowState = WindowState.Minimized;
                        UpdateStatus("起動完了！");
                        ProgressBar.Value = 0;
                        TxtProgressPercent.Text = "";
                        break;
                    // Closing the window ends the launcher UI right after the game starts.
                    case LauncherBehavior.Close:
                        Close();
                        break;
                    case LauncherBehavior.KeepOpen:
                    default:
                        UpdateStatus("起動完了！");
                        ProgressBar.Value = 0;
                        TxtProgressPercent.Text = "";
                        break;
                }
            }
            catch (Exception ex)
            {
                // Crash report is written before the message so the folder named in the message
                // already holds the file.
                SaveCrashReport(ex, "BtnLaunch_Click");
                MessageBox.Show($"起動に失敗しました：\n{ex.Message}\n\nクラッシュレポートを保存しました。\n{crashLogPath}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateStatus("起動エラー");
                ProgressBar.Value = 0;
                TxtProgressPercent.Text = "";
            }
            finally
            {
                // Runs after success, failure or early return, so the buttons never stay disabled.
                BtnLaunch.IsEnabled = true;
                BtnLogin.IsEnabled = true;
            }
        }

        /// <summary>
        /// Waits on a worker thread for the game to exit, then adds the elapsed whole minutes to
        /// total play time, saves, and refreshes the display.
        /// </summary>
        private async Task MonitorMinecraftProcessAsync()
        {
            // Nothing to wait on if no process was stored.
            if (minecraftProcess == null) return;

            try
            {
                await Task.Run(() => minecraftProcess.WaitForExit());

                // ゲーム終了時の処理
                if (stats.CurrentSessionStart.HasValue)
                {
                    // Fractional minutes are cut off: a run of 95 seconds adds 1 minute, and one
                    // under 60 seconds adds 0.
                    var sessionDuration = (int)(DateTime.Now - stats.CurrentSessionStart.Value).TotalMinutes;
                    stats.TotalPlayTimeMinutes += sessionDuration;
                    stats.CurrentSessionStart = null;
                    SaveStats();

                    // Refreshes the stats box and status line through the dispatcher, so the
                    // controls are updated on the UI thread.
                    Dispatcher.Invoke(() =>
                    {
                        UpdateStatsDisplay();
                        UpdateStatus($"プレイ時間: {sessionDuration}分 (総プレイ時間: {stats.TotalPlayTimeMinutes}分)");
                    });
                }
            }
            catch (Exception)
            {
                // プロセス監視失敗は静かに無視
            }
        }

        /// <summary>
        /// Downloads the modpack ZIP from the configured URL and extracts its mods, config,
        /// shaderpacks and resourcepacks entries into basePath. It then records the modpack
        /// version. Errors are reported, logged, and rethrown to the caller.
        /// </summary>
        private async Task DownloadAndInstallModPack(string basePath, bool forceDownload = false)
        {
            try
            {
                // modsフォルダやconfigフォルダが存在し、かつファイルがあるかチェック
                var modsPath = Path.Combine(basePath, "mods");
                var configPath = Path.Combine(basePath, "config");
                var shaderpacksPath = Path.Combine(basePath, "shaderpacks");
                var resourcepacksPath = Path.Combine(basePath, "resourcepacks");

                // Without forceDownload, any file in mods counts as installed and the whole
                // download is skipped.
                if (!forceDownload && Directory.Exists(modsPath) && Directory.GetFiles(modsPath).Length > 0)
                {
                    UpdateStatus("既存のModPackが見つかりました。ダウンロードをスキップします。");
                    return;
                }

                UpdateStatus("ModPackをダウンロード中...");

                // ZIPファイルのダウンロード
                var modpackUrl = settings.ModpackUrl;
                // The ZIP uses a fixed name in the game folder; FileMode.Create below overwrites
                // any earlier copy.
                var zipPath = Path.Combine(basePath, "MainServerFile.zip");

                // 強制ダウンロードの場合は古いファイルを削除
                if (forceDownload)
                {
                    // On a forced update these four folders are removed first, so files dropped
                    // from the new pack do not remain.
                    if (Directory.Exists(modsPath))
                    {
                        UpdateStatus("既存のmodsフォルダを削除中...");
                        Directory.Delete(modsPath, true);
                    }
                    if (Directory.Exists(configPath))
                    {
                        UpdateStatus("既存のconfigフォルダを削除中...");
                        Directory.Delete(configPath, true);
                    }
                    if (Directory.Exists(shaderpacksPath))
                    {
                        UpdateStatus("既存のshaderpacksフォルダを削除中...");
                        Directory.Delete(shaderpacksPath, true);
                    }
                    if (Directory.Exists(resourcepacksPath))
                    {
                        UpdateStatus("既存のresourcepacksフォルダを削除中...");
                        Directory.Delete(resourcepacksPath, true);
                    }
                }

                // ResponseHeadersRead returns once headers arrive, so the body is streamed to disk
                // rather than buffered in memory.
                using (var client = new HttpClient())
                {
                    // Raises HttpClient's 100-second default so large packs on slow links can
                    // finish.
                    client.Timeout = TimeSpan.FromMinutes(10);
                    var response = await client.GetAsync(modpackUrl, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();

                    // With no Content-Length the total stays 0 and no percentage is shown, but the
                    // download still completes.
                    var totalBytes = response.Content.Headers.ContentLength ?? 0;
                    var downloadedBytes = 0L;

                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                    {
                        var buffer = new byte[8192];
                        var bytesRead = 0;

                        // ReadAsync returns 0 only at end of stream, which ends the loop.
                        while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                            downloadedBytes += bytesRead;

                            if (totalBytes > 0)
                            {
                                // Long arithmetic avoids overflow before the division: 30,000,000
                                // of 120,000,000 bytes gives 25.
                                var percentage = (int)((downloadedBytes * 100) / totalBytes);
                                Dispatcher.Invoke(() =>
                                {
                                    ProgressBar.Value = percentage;
                                    TxtProgressPercent.Text = $"{percentage}%";
                                    UpdateStatus($"ModPackダウンロード中: {percentage}%");
                                });
                            }
                        }
                    }
                }

                UpdateStatus("ModPackを展開中...");
                
                // ZIPファイルを展開（進捗表示付き）
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    // Percentages count every entry, including skipped ones; an empty archive
                    // never enters the loop, so there is no division by zero.
                    var totalEntries = archive.Entries.Count;
                    var currentEntry = 0;
                    // The trailing separator stops a sibling folder whose name begins with the
                    // game folder's name from passing the prefix test.
                    var gameFolderPrefix = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                    foreach (var entry in archive.Entries)
                    {
                        // mods, config, shaderpacks, resourcepacks フォルダを展開対象とする
                        if (entry.FullName.StartsWith("mods/", StringComparison.OrdinalIgnoreCase) ||
                            entry.FullName.StartsWith("config/", StringComparison.OrdinalIgnoreCase) ||
                            entry.FullName.StartsWith("shaderpacks/", StringComparison.OrdinalIgnoreCase) ||
                            entry.FullName.StartsWith("resourcepacks/", StringComparison.OrdinalIgnoreCase))
                        {
                            // GetFullPath resolves ".." segments, so "mods/../../x.jar" becomes a
                            // path above basePath and fails the check below.
                            var destinationPath = Path.GetFullPath(Path.Combine(basePath, entry.FullName));

                            // 親フォルダへ遡る名前のエントリをゲームフォルダの外へ書き出さない
                            if (!destinationPath.StartsWith(gameFolderPrefix, StringComparison.OrdinalIgnoreCase))
                            {
                                // Stops extraction at once; the outer catch logs and reports it,
                                // and the ZIP file is left on disk.
                                throw new InvalidDataException($"ModPackにゲームフォルダの外を指すファイルがあります：{entry.FullName}");
                            }
                            
                            // An entry with an empty Name is a folder entry such as "config/sub/",
                            // so only the folder is created.
                            if (string.IsNullOrEmpty(entry.Name))
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                var destinationDir = Path.GetDirectoryName(destinationPath);
                                if (destinationDir != null)
                                {
                                    Directory.CreateDirectory(destinationDir);
                                }

                                // Overwrite is true because a non-forced install can run over
                                // folders that already hold files.
                                entry.ExtractToFile(destinationPath, true);
                            }
                        }
                        
                        currentEntry++;
                        // Integer division: after entry 10 of 40 the bar shows 25.
                        var percentage = (currentEntry * 100) / totalEntries;
                        Dispatcher.Invoke(() =>
                        {
                            ProgressBar.Value = percentage;
                            TxtProgressPercent.Text = $"{percentage}%";
                            UpdateStatus($"ModPack展開中: {percentage}%");
                        });
                    }
                }

                // ZIPファイルを削除
                File.Delete(zipPath);

                // ModPackバージョンを検出して記録
                await DetectModPackVersionAsync(basePath);

                UpdateStatus("ModPackのインストールが完了しました");
                ProgressBar.Value = 0;
                TxtProgressPercent.Text = "";
            }
            catch (Exception ex)
            {
                // Logged here and rethrown, so the calling handler also shows its own error and
                // stops its sequence.
                SaveCrashReport(ex, "DownloadAndInstallModPack");
                MessageBox.Show($"ModPackのダウンロード/インストールに失敗しました：\n{ex.Message}", 
                    "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                // Rethrowing keeps BtnLaunch_Click from starting the game with a broken modpack.
                throw;
            }
        }

        /// <summary>
        /// Sets the modpack version shown in stats from modpack_version.txt in basePath when
        /// present. Otherwise it builds a label from the current date and mod count, then saves and
        /// refreshes the display.
        /// </summary>
        private async Task DetectModPackVersionAsync(string basePath)
        {
            try
            {
                // modpack_version.txtを確認
                var versionFilePath = Path.Combine(basePath, "modpack_version.txt");
                if (File.Exists(versionFilePath))
                {
                    var version = await File.ReadAllTextAsync(versionFilePath);
                    // File contents are trimmed so a trailing newline does not show in the stats
                    // box.
                    stats.ModpackVersion = version.Trim();
                }
                else
                {
                    // バージョンファイルがない場合は現在の日付とMod数から生成
                    var modsPath = Path.Combine(basePath, "mods");
                    if (Directory.Exists(modsPath))
                    {
                        // Only .jar files count; for 37 jars the label reads "v" plus the date as
                        // yyyyMMdd plus " (37 mods)".
                        var modCount = Directory.GetFiles(modsPath, "*.jar").Length;
                        stats.ModpackVersion = $"v{DateTime.Now:yyyyMMdd} ({modCount} mods)";
                    }
                    else
                    {
                        stats.ModpackVersion = "不明";
                    }
                }
                
                // Saved before the display refresh so the file and the screen show the same value.
                SaveStats();
                Dispatcher.Invoke(() => UpdateStatsDisplay());
            }
            catch (Exception)
            {
                // The failure label is set in memory only; it is saved with the next SaveStats
                // call.
                stats.ModpackVersion = "検出失敗";
            }
        }

        /// <summary>
        /// Writes to a UI control, so callers off the UI thread route through Dispatcher.Invoke;
        /// each call replaces the previous message.
        /// </summary>
        private void UpdateStatus(string message)
        {
            TxtStatus.Text = message;
        }

        /// <summary>
        /// FabricMC APIから最新のFabric LoaderをダウンロードしてMinecraftにインストールする
        /// </summary>
        private async Task<string> InstallFabricAsync(MinecraftPath mcPath, string minecraftVersion)
        {
            // Downloads the Fabric loader list, picks the first stable loader, and saves its
            // profile JSON where CmlLib looks for local versions. It then pre-downloads the listed
            // library jars and returns the new version name.
            UpdateStatus("Fabric Meta APIに接続中...");

            using var client = new HttpClient();

            // FabricMeta APIから利用可能なFabric Loaderバージョン一覧を取得
            var loaderListUrl = "https://meta.fabricmc.net/v2/versions/loader";
            var loaderListJson = await client.GetStringAsync(loaderListUrl);
            var loaderListDoc = JsonDocument.Parse(loaderListJson);

            // stable なバージョンのみ対象にして最新版を取得
            var stableLoader = loaderListDoc.RootElement
                .EnumerateArray()
                .FirstOrDefault(e => e.GetProperty("stable").GetBoolean());

            // FirstOrDefault on JsonElement gives a default element whose ValueKind is Undefined
            // when no entry is stable.
            if (stableLoader.ValueKind == JsonValueKind.Undefined)
            {
                throw new Exception("安定版のFabric Loaderが見つかりませんでした");
            }

            // The chosen loader version is part of the version name below, so it has to match the
            // profile fetched for it.
            var loaderVersion = stableLoader.GetProperty("version").GetString()!;
            UpdateStatus($"Fabric Loader {loaderVersion} を使用します");

            // Fabric Meta APIからプロファイルJSONを取得
            var profileUrl = $"https://meta.fabricmc.net/v2/versions/loader/{minecraftVersion}/{loaderVersion}/profile/json";
            UpdateStatus("Fabricプロファイルをダウンロード中...");

            var profileJson = await client.GetStringAsync(profileUrl);

            // バージョン名（CmlLibが識別する名前）
            var versionName = $"fabric-loader-{loaderVersion}-{minecraftVersion}";

            // versionsディレクトリにプロファイルJSONを保存
            var versionDir = Path.Combine(mcPath.BasePath, "versions", versionName);
            // Storing the profile as versions/<name>/<name>.json is the layout CmlLib reads, which
            // lets InstallAsync and BuildProcessAsync find it by name.
            Directory.CreateDirectory(versionDir);

            var versionJsonPath = Path.Combine(versionDir, $"{versionName}.json");
            await File.WriteAllTextAsync(versionJsonPath, profileJson);

            UpdateStatus($"Fabricプロファイルを保存しました: {versionName}");

            // Fabricライブラリをダウンロード
            UpdateStatus("Fabricライブラリをダウンロード中...");

            // Parses the profile text again to read its library list for the download step.
            var profileDoc = JsonDocument.Parse(profileJson);
            var libraries = profileDoc.RootElement.GetProperty("libraries");
            var librariesDir = Path.Combine(mcPath.BasePath, "libraries");
            Directory.CreateDirectory(librariesDir);

            // A first pass counts libraries that have a downloads.artifact entry, so progress can
            // be shown as done out of total.
            var totalLibs = 0;
            var downloadedLibs = 0;

            foreach (var lib in libraries.EnumerateArray())
            {
                if (lib.TryGetProperty("downloads", out var downloads) &&
                    downloads.TryGetProperty("artifact", out _))
                {
                    totalLibs++;
                }
            }

            foreach (var lib in libraries.EnumerateArray())
            {
                if (lib.TryGetProperty("downloads", out var downloads) &&
                    downloads.TryGetProperty("artifact", out var artifact))
                {
                    var libPath = artifact.GetProperty("path").GetString()!;
                    var libUrl = artifact.GetProperty("url").GetString()!;

                    var libFullPath = Path.Combine(librariesDir, libPath);

                    // Files already on disk count as done but skip the download and the progress
                    // update.
                    if (File.Exists(libFullPath))
                    {
                        downloadedLibs++;
                        continue;
                    }

                    var libDir = Path.GetDirectoryName(libFullPath);
                    if (!string.IsNullOrEmpty(libDir))
                    {
                        Directory.CreateDirectory(libDir);
                    }

                    // Each library failure only changes the status line, and the loop goes on with
                    // the next entry.
                    try
                    {
                        var libBytes = await client.GetByteArrayAsync(libUrl);
                        await File.WriteAllBytesAsync(libFullPath, libBytes);
                        downloadedLibs++;

                        // Done libraries times 100 over the total, truncated: 12 of 16 gives 75.
                        var progress = totalLibs > 0 ? (downloadedLibs * 100) / totalLibs : 0;
                        Dispatcher.Invoke(() =>
                        {
                            ProgressBar.Value = progress;
                            TxtProgressPercent.Text = $"{progress}%";
                            UpdateStatus($"Fabricライブラリをダウンロード中... ({downloadedLibs}/{totalLibs})");
                        });
                    }
                    catch (Exception libEx)
                    {
                        // 1つのライブラリのダウンロードに失敗しても続行
                        UpdateStatus($"警告: ライブラリ {libPath} のダウンロードに失敗しました: {libEx.Message}");
                    }
                }
            }

            // Any library still missing here is left for the later InstallAsync call on this
            // version to handle.
            UpdateStatus($"Fabric {versionName} のインストールが完了しました！");
            ProgressBar.Value = 0;
            TxtProgressPercent.Text = "";

            // Returned as "fabric-loader-<loader>-<game version>", which BtnLaunch_Click passes to
            // InstallAsync and BuildProcessAsync.
            return versionName;
        }

    }
}
