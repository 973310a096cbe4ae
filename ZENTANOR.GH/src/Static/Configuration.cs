using System;
using System.Diagnostics;
using System.IO;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using ZENTANOR.Core.Classes;
#if ZENTANOR_GH2
using ZENTANOR.GH2.Components.Core;

namespace ZENTANOR.GH2.Static
#else
using ZENTANOR.GH.Components.Core;

namespace ZENTANOR.GH.Static
#endif
{
    public class Configuration
    {
        public static string ServerPath { get; set; } = "";
        public static bool LaunchServerOnStart { get; set; } = false;
        public static string ActualAddress => "https://" + ServerDefaults.Loopback;

        /// <summary>
        /// Cached license state from the running server.
        /// Populated from the server or from the cached configuration file.
        /// </summary>
        internal static LicenseState? LicenseState { get; set; } = null;

        private static DateTime _lastLicenseFetchUtc = DateTime.MinValue;
        private static readonly TimeSpan LicenseRefreshInterval = TimeSpan.FromSeconds(60);
        private static readonly SemaphoreSlim _licenseGate = new(1, 1);
        private static readonly object _sync = new();
        private static readonly object _bufferedProbeLock = new();
        private static bool _bufferedLicenseProbed;

        /// <summary>
        /// Checks the cached License object when available. Unknown states may still resolve to
        /// a paid license once the background license refresh or a buffered prime gets a response.
        /// </summary>
        internal static bool HasFullLicense()
        {
            EnsureBufferedLicenseState();

            EnsureLicenseState();

            LicenseState? licenseState = LicenseState;
            if (licenseState == null)
            {
                return false;
            }

            return licenseState.IsValid && !licenseState.IsCommunity;
        }

        private static void EnsureBufferedLicenseState()
        {
            if (_bufferedLicenseProbed)
            {
                return;
            }

            lock (_bufferedProbeLock)
            {
                if (_bufferedLicenseProbed)
                {
                    return;
                }
                _bufferedLicenseProbed = true;

                // If a fetch already primed the static, leave it alone.
                if (LicenseState != null)
                {
                    return;
                }

                try
                {
                    string cacheFile = Path.Combine(ConstructPath(), "zentanorConfiguration.json");
                    JsonNode? cachedLicense = TryReadCachedLicenseNode(cacheFile);
                    if (cachedLicense != null)
                    {
                        LicenseState? parsed = JsonSerializer.Deserialize<LicenseState>(cachedLicense.ToJsonString());
                        lock (_sync)
                        {
                            if (LicenseState == null)
                            {
                                LicenseState = parsed;
                            }
                        }
                    }
                }
                catch
                {
                    // Fall through; per-call resolution will be the safety net if this fails.
                }
            }
        }

        private static void EnsureLicenseState()
        {
            // Only fetch the configuration when needed. UI components can call this often;
            // a small throttle prevents re-hitting localhost too frequently.
            if (LicenseNeedsIntervalRefresh() && RefreshThrottleElapsed())
            {
                lock (_sync)
                {
                    if (DateTime.UtcNow - _lastLicenseFetchUtc < LicenseRefreshInterval)
                    {
                        return;
                    }
                    _lastLicenseFetchUtc = DateTime.UtcNow;
                }

                // Run async fetch on a worker thread so callers on the UI thread never block.
                // The result, when it arrives, lands in LicenseState for subsequent calls.
#pragma warning disable CS4014
                System.Threading.Tasks.Task.Run(async () =>
                {
                    try { await GetConfiguration().ConfigureAwait(false); }
                    catch { /* fine — caller falls back to "no license" until next refresh */ }
                });
#pragma warning restore CS4014
            }
        }

        private static bool LicenseNeedsRefresh()
        {
            LicenseState? licenseState = LicenseState;
            return licenseState == null || !licenseState.IsValid || licenseState.IsCommunity;
        }

        private static bool LicenseNeedsIntervalRefresh()
        {
            LicenseState? licenseState = LicenseState;
            return licenseState == null || !licenseState.IsValid;
        }

        private static bool RefreshThrottleElapsed()
        {
            return DateTime.UtcNow - _lastLicenseFetchUtc >= LicenseRefreshInterval;
        }

        internal static void AdoptLicenseState(LicenseState? state)
        {
            if (state == null)
            {
                return;
            }

            lock (_sync)
            {
                LicenseState = state;
                _lastLicenseFetchUtc = DateTime.UtcNow;
            }

            _ = SaveConfiguration();
        }

        private static string ConstructPath()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetAssembly(typeof(Core_KSS_KRL)).Location);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path))!;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(typeof(Core_KSS_KRL)).Location)!;
            }

            return "";
        }

        public static async Task GetConfiguration()
        {
            await _licenseGate.WaitAsync().ConfigureAwait(false);
            try
            {
            // Check for cached configuration
            if (!File.Exists(Path.Combine(ConstructPath(), "zentanorConfiguration.json")))
            {
                ServerPath = "";
                _ = await FetchLicenseStateFromServer(true).ConfigureAwait(false);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    if (string.IsNullOrEmpty(ServerPath))
                    {
                        string fallback = @"%LOCALAPPDATA%\Parametric Robot Control\ZENTANOR.Server\ZENTANOR.Server.exe";
                        fallback = Environment.ExpandEnvironmentVariables(fallback);
                        if (File.Exists(fallback))
                        {
                            ServerPath = fallback;
                        }
                    }

                    if (string.IsNullOrEmpty(ServerPath))
                    {
                        foreach (Process process in Process.GetProcessesByName("ZENTANOR.Server"))
                        {
                            using (process)
                            {
                                if (string.IsNullOrEmpty(ServerPath))
                                {
                                    try
                                    {
                                        string? processPath = process.MainModule?.FileName;
                                        if (!string.IsNullOrEmpty(processPath))
                                        {
                                            ServerPath = processPath;
                                        }
                                    }
                                    catch
                                    {
                                        // Access denied or process already exited.
                                    }
                                }
                            }
                        }
                    }

                    LaunchServerOnStart = true;

                    await SaveConfiguration().ConfigureAwait(false);

                    return;
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    LaunchServerOnStart = true;
                    await SaveConfiguration().ConfigureAwait(false);
                    return;
                }

                return;
            }

            // Load the cached configuration
            try
            {
                using (StreamReader file = new StreamReader(Path.Combine(ConstructPath(), "zentanorConfiguration.json")))
                {
                    dynamic json_object = JsonNode.Parse(file.ReadToEnd())!;

                    ServerPath = (string)json_object["ServerPath"];
                    LaunchServerOnStart = (bool)json_object["LaunchServerOnStart"];

                    // Load cached LicenseState if available
                    if (LicenseState == null && json_object["LicenseState"] != null)
                    {
                        try
                        {
                            var licenseJson = JsonSerializer.Deserialize<LicenseState>(json_object["LicenseState"].ToJsonString());
                            lock (_sync) { LicenseState = licenseJson; }
                        }
                        catch { /* Ignore deserialization errors for cached license */ }
                    }
                }
            }
            catch
            {
            }

            // Refresh license from the server
            if (LicenseNeedsRefresh())
            {
                if (await FetchLicenseStateFromServer().ConfigureAwait(false))
                {
                    await SaveConfiguration().ConfigureAwait(false);
                }
            }
            }
            finally
            {
                _licenseGate.Release();
            }
        }

        private static async Task<bool> FetchLicenseStateFromServer(bool updateServerPath = false)
        {
            // Throttle to one localhost probe per LicenseRefreshInterval even if a caller
            // bypasses _licenseGate.
            lock (_sync)
            {
                _lastLicenseFetchUtc = DateTime.UtcNow;
            }

            try
            {
                using var handler = new HttpClientHandler();
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;

                using HttpClient client = new(handler)
                {
                    Timeout = TimeSpan.FromMilliseconds(500)
                };

                using HttpRequestMessage request = new(HttpMethod.Get, "https://127.0.0.1:5001/license")
                {
                    Version = HttpVersion.Version20,
                    VersionPolicy = HttpVersionPolicy.RequestVersionExact
                };

                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                string jsonString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                JsonNode? json = JsonNode.Parse(jsonString);
                JsonNode? licenseNode = json?["LicenseState"] ?? json?["licenseState"];
                if (licenseNode != null)
                {
                    LicenseState? licenseState = licenseNode.Deserialize<LicenseState>(
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                    lock (_sync)
                    {
                        LicenseState = licenseState;
                    }
                }

                if (updateServerPath)
                {
                    JsonNode? serverPathNode = json?["ExecutablePath"] ?? json?["executablePath"];
                    if (serverPathNode != null)
                    {
                        ServerPath = serverPathNode.GetValue<string>();
                    }
                }

                return licenseNode != null;
            }
            catch
            {
                // intentionally fall back to the cached-configuration path
            }

            return false;
        }

        /// <summary>
        /// Writes the current configuration and license state to the cache file.
        /// Returns a pre-completed task.
        /// </summary>
        public static Task SaveConfiguration()
        {
            if (string.IsNullOrEmpty(ServerPath) && LicenseState == null)
            {
                return Task.CompletedTask;
            }

            lock (_sync)
            {
                try
                {
                    string cacheFile = Path.Combine(ConstructPath(), "zentanorConfiguration.json");
                    JsonNode? licenseNode = LicenseState != null
                        ? JsonSerializer.SerializeToNode(LicenseState)
                        : TryReadCachedLicenseNode(cacheFile);

                    var cacheObj = new JsonObject {
                        ["ServerPath"] = ServerPath,
                        ["LaunchServerOnStart"] = LaunchServerOnStart,
                        ["LicenseState"] = licenseNode
                    };
                    string cacheContent = JsonSerializer.Serialize(cacheObj);
                    // Write atomically so a concurrent reader never sees a half-written file.
                    string tmpFile = cacheFile + ".tmp";
                    File.WriteAllText(tmpFile, cacheContent);
                    if (File.Exists(cacheFile))
                        File.Replace(tmpFile, cacheFile, null);
                    else
                        File.Move(tmpFile, cacheFile);
                }
                catch
                {
                    //bin folder
                }
            }

            return Task.CompletedTask;
        }

        private static JsonNode? TryReadCachedLicenseNode(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                return JsonNode.Parse(File.ReadAllText(path))?["LicenseState"]?.DeepClone();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the selected Server
        /// </summary>
        public static bool RunServer()
        {
            // Check to see if it's running
            try
            {
                if (Process.GetProcessesByName("ZENTANOR.Server").Length == 0)
                {
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    {
                        NativeProcess.StartNoInherit(ServerPath, "", Path.GetDirectoryName(ServerPath)!);
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    {
                        //launch Terminal
                        string terminalApp = Path.Combine(ConstructPath(), "launch_zentanor.scpt");
                        if (!File.Exists(terminalApp))
                        {
                            const string terminalContent = "set cmd to \"/Applications/ZENTANOR.Server.app/Contents/MacOS/ZENTANOR.Server\"\ntell application \"Terminal\"\n" +
                            "    activate\n" +
                            "    do script cmd\n" +
                            "end tell\n";
                            File.WriteAllText(terminalApp, terminalContent);
                        }
                        using Process? process = Process.Start(new ProcessStartInfo()
                        {
                            FileName = "osascript",
                            Arguments = "\"" + terminalApp + "\"",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        });

                        process?.WaitForExit();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
