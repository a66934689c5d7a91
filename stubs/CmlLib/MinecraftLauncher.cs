// CmlLib.Core の MinecraftLauncher の代替（stubs/CmlLib: CmlLib パッケージが配布されていない環境用）
// ゲーム本体のファイルは配布元のサーバーから取得するため再現しない。InstallAsync は進捗を通知するだけで何もダウンロードしない。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;

namespace CmlLib.Core
{
    public class FileProgressEventArgs : EventArgs
    {
        public string? Name { get; init; }
        public int ProgressedTasks { get; init; }
        public int TotalTasks { get; init; }
    }

    public class ByteProgressEventArgs : EventArgs
    {
        public long TotalBytes { get; init; }
        public long ProgressedBytes { get; init; }
    }

    public class MinecraftLauncher
    {
        private readonly MinecraftPath path;

        public MinecraftLauncher(MinecraftPath path)
        {
            this.path = path;
        }

        public event EventHandler<FileProgressEventArgs>? FileProgressChanged;
        public event EventHandler<ByteProgressEventArgs>? ByteProgressChanged;

        private string VersionsPath => Path.Combine(path.BasePath, "versions");

        // versions/<name>/<name>.json があるバージョンを一覧にする
        public Task<IReadOnlyList<VersionMetadata>> GetAllVersionsAsync()
        {
            // Only local folders are listed here; CmlLib also lists the versions in the Mojang
            // version manifest.
            IReadOnlyList<VersionMetadata> versions = Directory.Exists(VersionsPath)
                ? Directory.GetDirectories(VersionsPath)
                    .Select(Path.GetFileName)
                    .Where(name => File.Exists(VersionJsonPath(name!)))
                    .Select(name => new VersionMetadata(name!))
                    .ToList()
                : new List<VersionMetadata>();
            return Task.FromResult(versions);
        }

        public Task InstallAsync(string versionName)
        {
            FileProgressChanged?.Invoke(this, new FileProgressEventArgs { Name = versionName, ProgressedTasks = 1, TotalTasks = 1 });
            // Reports zero total and zero progressed bytes.
            ByteProgressChanged?.Invoke(this, new ByteProgressEventArgs());
            return Task.CompletedTask;
        }

        // 起動前のプロセスを作る（Start は呼び出し側）
        public async Task<Process> BuildProcessAsync(string versionName, MLaunchOption option)
        {
            using var versionJson = JsonDocument.Parse(await File.ReadAllTextAsync(VersionJsonPath(versionName)));
            var mainClass = versionJson.RootElement.GetProperty("mainClass").GetString()!;

            var startInfo = new ProcessStartInfo
            {
                FileName = string.IsNullOrWhiteSpace(option.JavaPath) ? "java" : option.JavaPath,
                WorkingDirectory = path.BasePath,
                UseShellExecute = false
            };
            // Unlike CmlLib, this stub adds no classpath, natives, asset, access-token or
            // inheritsFrom arguments.
            foreach (var argument in new[]
            {
                $"-Xmx{option.MaximumRamMb}m",
                $"-Dminecraft.launcher.brand={option.GameLauncherName}",
                $"-Dminecraft.launcher.version={option.GameLauncherVersion}",
                mainClass,
                "--username", option.Session?.Username ?? "",
                "--gameDir", path.BasePath,
                "--width", option.ScreenWidth.ToString(),
                "--height", option.ScreenHeight.ToString()
            })
            {
                startInfo.ArgumentList.Add(argument);
            }
            return new Process { StartInfo = startInfo };
        }

        private string VersionJsonPath(string versionName)
        {
            return Path.Combine(VersionsPath, versionName, $"{versionName}.json");
        }
    }
}
