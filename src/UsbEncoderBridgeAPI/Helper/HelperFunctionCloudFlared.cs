/*
 * Starts a cloudflared quick tunnel to a local port, downloading the executable into the Runtime
 * folder first if it is absent, and reports the resulting public URL to a remote server.
 * StartCloudflaredAsync reads cloudflared's stderr line by line until a URL matching the tunnel
 * host pattern appears. It then passes that URL, together with the passcode from passcode.txt, to
 * NotifyServerAsync. Initialize must be called first, because NotifyServerAsync builds the server
 * address from the stored environment. Each step logs its failure to the console and ends the call
 * without throwing.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using UsbEncoderBridgeAPI.Helpers;

namespace UsbEncoderBridgeAPI.Helper
{
    public class HelperFunctionCloudFlared
    {
        /// <summary>
        /// This static is shared by both methods and set by Initialize; it stays null until that
        /// call.
        /// </summary>
        private static IWebHostEnvironment WebHostEnvironment;
        /// <summary>
        /// The path is relative, so File.Exists and File.Move resolve it against the current
        /// working directory.
        /// </summary>
        private const string CloudflaredPath = @"Runtime\cloudflared.exe";

        public static void Initialize(IWebHostEnvironment env)
        {
            WebHostEnvironment = env;
        }

        public static async Task StartCloudflaredAsync(int port)
        {
            try
            {
                Console.WriteLine($"Cloudflared path: {CloudflaredPath}");

                // (Optional) passcode file support
                var passcode = System.IO.File.Exists("passcode.txt")
                    ? System.IO.File.ReadAllText("passcode.txt").Trim()
                    : "";

                // 1️⃣ Check or download cloudflared
                if (!System.IO.File.Exists(CloudflaredPath))
                {
                    Console.WriteLine("📦 Downloading Cloudflared...");
                    using var client = new HttpClient();

                    string downloadUrl =
                     "https://developers.cloudflare.com/cloudflare-one/static/cloudflared-windows-amd64.exe";

                    // The binary is saved in the base directory first, then moved over any
                    // existing file at CloudflaredPath.
                    var exePath = Path.Combine(AppContext.BaseDirectory, "cloudflared.exe");
                    var data = await client.GetByteArrayAsync(downloadUrl);
                    await System.IO.File.WriteAllBytesAsync(exePath, data);

                    // ensure Runtime folder exists
                    Directory.CreateDirectory("Runtime");

                    // Move cloudflared to Runtime folder
                    System.IO.File.Move(exePath, CloudflaredPath, true);
                    Console.WriteLine("✅ Cloudflared downloaded successfully.");
                }

                // 2️⃣ Start cloudflared tunnel
                Console.WriteLine($"🚀 Starting Cloudflare Tunnel on port {port}...");
                // Both streams are redirected because cloudflared writes its URL to stderr and the
                // code parses it from there.
                var startInfo = new ProcessStartInfo
                {
                    FileName = CloudflaredPath,
                    Arguments = $"tunnel --url http://localhost:{port} --no-autoupdate",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                var process = Process.Start(startInfo);
                if (process == null)
                {
                    Console.WriteLine("❌ Failed to start Cloudflared process.");
                    return;
                }

                // 3️⃣ Capture public URL from cloudflared logs, which it writes to stderr
                process.BeginOutputReadLine();
                string publicUrl = null;
                // The loop stops at the first match; if stderr ends before any URL appears,
                // publicUrl stays null.
                while (!process.StandardError.EndOfStream)
                {
                    var line = await process.StandardError.ReadLineAsync();
                    if (line == null) break;

                    Console.WriteLine(line);
                    // The pattern matches only the scheme and a single host label before the fixed
                    // suffix, so any path after the host is not included.
                    var match = Regex.Match(line, @"https://[a-zA-Z0-9\-]+\.trycloudflare\.com");
                    if (match.Success)
                    {
                        publicUrl = match.Value;
                        break;
                    }
                }
                // keep reading its log, or it blocks once the pipe is full
                _ = process.StandardError.BaseStream.CopyToAsync(Stream.Null);

                // This branch runs when stderr closed without a matching line.
                if (publicUrl == null)
                {
                    Console.WriteLine("❌ Cloudflare tunnel failed to generate a public URL.");
                    return;
                }

                Console.WriteLine($"🌍 Cloudflare Tunnel URL: {publicUrl}");

                // 4️⃣ Send this URL to the main server
                await NotifyServerAsync(publicUrl, passcode);
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error starting Cloudflare Tunnel: " + ex.Message);
            }
        }


       

        public static async Task NotifyServerAsync(string tunnelUrl , string passcode)
        {
            try
            {
                using var http = new HttpClient();
                
                // The passcode goes into both query parameters and is also sent as AuthToken in
                // the body, while PcName carries the tunnel URL.
                var url = BaseAddress.StandaloneBase(WebHostEnvironment) + $"/StandaloneAPI/RegisterTunnel/?code={passcode}&passcode={passcode}";
                var payload = new
                {
                    PcName = tunnelUrl,
                    AuthToken = passcode
                };

                var response = await http.PostAsJsonAsync(url, payload);

                // A non-success status is only logged; the call is not retried and the tunnel
                // keeps running.
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine("✅ Cloudflare URL sent to VPS.");
                }
                else
                {
                    Console.WriteLine($"⚠️ VPS rejected URL. Status: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("❌ Error sending URL to server: " + ex.Message);
            }
        }

    }
}
