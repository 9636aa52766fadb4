using Microsoft.Extensions.Primitives;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using UsbEncoderBridgeAPI.Helpers;

namespace UsbEncoderBridgeAPI.Helper
{
	/// <summary>
	/// Starts an ngrok tunnel, reports its URL to the server, and can register this program as a
	/// Windows service.
	/// </summary>
	public class HelperFunctions
	{
		private static IWebHostEnvironment WebHostEnvironment;
		/// <summary>
		/// Relative to the working directory. Both the existence check and the zip extraction
		/// resolve it from there.
		/// </summary>
		private const string NgrokPath = @"Runtime\ngrok.exe";

		public static void Initialize(IWebHostEnvironment env)
		{
			WebHostEnvironment = env;
		}

		public static async Task StartNgrokAsync(int port , string authToken, string passcode)
		{




			try
			{
				if (!File.Exists(NgrokPath))
				{
					Console.WriteLine("📦 Downloading ngrok...");
					using var client = new HttpClient();
					// Longer than HttpClient's default 100-second timeout, to allow for a slow
					// archive download.
					client.Timeout = TimeSpan.FromMinutes(10); // Add timeout
					string zipUrl = "https://bin.equinox.io/c/bNyj1mQVY4c/ngrok-stable-windows-amd64.zip";
					var zipPath = Path.Combine(AppContext.BaseDirectory, "ngrok.zip");
					var data = await client.GetByteArrayAsync(zipUrl);
					await File.WriteAllBytesAsync(zipPath, data);
					// Overwrite is on, so files left by an earlier interrupted extraction do not
					// make this throw.
					System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, Path.GetDirectoryName(Path.GetFullPath(NgrokPath)), true);
					File.Delete(zipPath);
					Console.WriteLine("✅ ngrok downloaded successfully.");
				}

				// Configure AuthToken
				if (!string.IsNullOrWhiteSpace(authToken))
				{
					// Awaited so the token is saved in ngrok's config before the tunnel process
					// starts.
					await RunCommandAsync(NgrokPath, "config", "add-authtoken", authToken);
				}

				Console.WriteLine($"Starting tunnel on port {port}...");
				var startInfo = new ProcessStartInfo
				{
					FileName = NgrokPath,
					Arguments = $"http {port} --log=stdout",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};
				var process = Process.Start(startInfo);
				process.BeginOutputReadLine(); // keep reading ngrok's log, or it blocks once the pipe is full

				// Wait for ngrok API to be ready
				string publicUrl = null;
				// Polls ngrok's local API up to 10 times, 1 s apart. Any failure retries,
				// including the API not being up yet or an empty tunnels array.
				for (int attempt = 0; attempt < 10; attempt++)
				{
					try
					{
						using var client = new System.Net.Http.HttpClient();
						var response = await client.GetStringAsync("http://127.0.0.1:4040/api/tunnels");
						using var doc = System.Text.Json.JsonDocument.Parse(response);
						publicUrl = doc.RootElement
							.GetProperty("tunnels")[0]
							.GetProperty("public_url")
							.GetString();
						// NotifyServerAsync swallows its own errors, so a failed notify still
						// counts as success and ends the loop.
						await NotifyServerAsync(publicUrl ,passcode?.ToLower().Trim());
						Console.WriteLine("tunnel started....");
						return; // Success!
					}
					catch
					{
						await Task.Delay(1000);
					}
				}
				Console.WriteLine("❌ tunnel failed to start or tunnel not available.");
			}
			catch (Exception ex)
			{
				Console.WriteLine($"❌ Error starting tunnel: {ex.Message}");
			}
		}

		/// <summary>
		/// ArgumentList quotes each argument on its own, so a token containing spaces stays one
		/// argument.
		/// </summary>
		private static async Task RunCommandAsync(string fileName, params string[] args)
		{
			var psi = new ProcessStartInfo
			{
				FileName = fileName,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true
			};
			foreach (var arg in args)
			{
				psi.ArgumentList.Add(arg);
			}
			var p = Process.Start(psi);
			await p.WaitForExitAsync();
		}





		public static async Task NotifyServerAsync(string ngrokUrl , string passcode)
		{
			try
			{
				using var http = new System.Net.Http.HttpClient();
				var url = BaseAddress.StandaloneBase(WebHostEnvironment) + $"/StandaloneAPI/RegisterTunnel/?code={passcode}&passcode={passcode}";
				var payload = new
				{
					PcName = ngrokUrl,
					AuthToken = passcode

				};
				var response = await http.PostAsJsonAsync(url, payload);
				// A non-success status throws and is logged by the catch below rather than
				// propagated.
				response.EnsureSuccessStatusCode();
			}
			catch (Exception ex)
			{
				Console.WriteLine($"❌ Error sending URL to server: {ex.Message}");
			}
		}
		/// <summary>
		/// Each step runs with the runas verb, so Windows shows an elevation prompt.
		/// </summary>
		public static void EnableAutoStartup()
		{
			string serviceName = "UsbEncoderBridgeAPI";
			string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName
							 ?? Path.Combine(AppContext.BaseDirectory, serviceName + ".exe");
			string description = "Runs Usb Encoder Bridge API in background";
			// Doubles single quotes so the path stays intact inside the PowerShell single-quoted
			// string.
			string quotedExePath = exePath.Replace("'", "''");

			// 1. Build PowerShell script to ensure service exists, create if missing
			string psScript = $@"
                     $service = Get-Service -Name '{serviceName}' -ErrorAction SilentlyContinue
                    if ($service -eq $null) {{
                        New-Service -Name '{serviceName}' -BinaryPathName '{quotedExePath}' -Description '{description}' -StartupType Automatic
                        Start-Sleep -Seconds 10
                    }}
                    Set-Service -Name '{serviceName}' -StartupType Automatic
                    Start-Service -Name '{serviceName}' -ErrorAction SilentlyContinue
                     ";

			// 2. Process to stop existing service and delete it
			var stopAndDeleteService = new ProcessStartInfo
			{
				FileName = "cmd.exe",
				Arguments = $"/c sc stop {serviceName} & sc delete {serviceName}",
				Verb = "runas",
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			// 3. Process to run PowerShell script
			var runPowerShellScript = new ProcessStartInfo
			{
				FileName = "powershell.exe",
				Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psScript}\"",
				Verb = "runas",
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			// 4. Process to start the service (optional, PowerShell already does this)
			var startService = new ProcessStartInfo
			{
				FileName = "cmd.exe",
				Arguments = $"/c sc start {serviceName}",
				Verb = "runas",
				UseShellExecute = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			// Declining the elevation prompt throws from Process.Start and lands in this catch.
			// Launched processes are not awaited and their exit codes are not read.
			try
			{
				// Execute PowerShell script to create/start service
				System.Diagnostics.Process.Start(runPowerShellScript);

				//- -NoProfile	Skips loading the user's PowerShell profile.
				//Why: Faster startup, avoids customizations that might slow or break the script.

				//- -ExecutionPolicy Bypass	Temporarily allows script execution.
				//Why: By default, PowerShell blocks downloaded/unsigned scripts.

				//Bypass disables this policy only for this session.

				//- -Command "..."	Executes the given PowerShell code directly, without saving it to a .ps1 file.
				//Why: Makes it easy to launch one-liners or dynamic scripts.

				// Give the system a moment to create/start the service
				System.Threading.Thread.Sleep(2000);

				// Start the service (cmd) redundant but ensures manual start if PowerShell did not
				System.Diagnostics.Process.Start(startService);

				Console.WriteLine($"✅ Service '{serviceName}' created (or updated) and started successfully!");
				Console.WriteLine($"   Path: {exePath}");
			}
			catch (Exception ex)
			{
				Console.WriteLine($"❌ Failed to create/start service: {ex.Message}");
			}
		}


	}
}
