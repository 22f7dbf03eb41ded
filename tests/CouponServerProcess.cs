/*
 * Runs the coupon server as a child dotnet process from the test output folder, on a given or free
 * loopback URL. The constructor returns only after the port accepts a TCP connection. Through
 * IClassFixture, one instance serves a whole test class; Dispose kills the process.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Plugin.Tests
{
	/// <summary>
	/// The coupon server stand-in in a process of its own on a loopback port, as its README command starts it
	/// </summary>
	public sealed class CouponServerProcess : IDisposable
	{
		private readonly Process _process;

		public string Url { get; }

		public CouponServerProcess() : this(FreeUrl()) {
		}

		internal CouponServerProcess(string url, string options = "") {
			Url = url;
			var start = new ProcessStartInfo("dotnet", $"CouponServer.dll --urls {url} --campaigns campaigns.json {options}") { WorkingDirectory = AppContext.BaseDirectory };
			start.Environment["Logging__LogLevel__Default"] = "Warning";
			_process = Process.Start(start);
			// Retries every 100 ms; once 300 retries have failed, about 30 seconds, the filter is
			// false and the SocketException propagates.
			for(var tries = 0; ; tries++) {
				try {
					using var client = new TcpClient("127.0.0.1", new Uri(url).Port);
					return;
				}
				catch(SocketException) when(tries < 300) {
					Thread.Sleep(100);
				}
			}
		}

		/// <summary>
		/// Binding port 0 lets the system pick a free port, which is released so the server can
		/// take it.
		/// </summary>
		public static string FreeUrl() {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return $"http://127.0.0.1:{port}";
		}

		public void Dispose() {
			_process.Kill();
			_process.Dispose();
		}
	}
}
