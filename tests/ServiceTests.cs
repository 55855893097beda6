using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PhotoSyncService.PhotoSyncServiceSettings;
using Xunit;

namespace PhotoSyncService.Tests {
	// Starts the service once, as Program does, on a free loopback port with the active receive folder in a temporary folder.
	public class ServiceFixture : IDisposable {
		public readonly string receiveFolder = Path.Combine(Path.GetTempPath(), "receive-" + Guid.NewGuid());
		public readonly HttpClient client;

		public ServiceFixture() {
			PhotoSyncProperties.Instance.receiveFolders().getActiveFolder().path = receiveFolder;
			Directory.CreateDirectory(receiveFolder);

			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			new Thread(() => Program.Main(new string[] { port.ToString() })) { IsBackground = true }.Start();
			client = new HttpClient() { BaseAddress = new Uri("http://127.0.0.1:" + port) };

			for (int attempt = 0; ; attempt++) {
				try {
					client.GetAsync("/alive").Result.EnsureSuccessStatusCode();
					return;
				}
				catch (Exception) when (attempt < 50) {
					Thread.Sleep(100);
				}
			}
		}

		public void Dispose() {
			Directory.Delete(receiveFolder, true);
		}
	}

	public class ServiceTests : IClassFixture<ServiceFixture> {
		private ServiceFixture service;

		public ServiceTests(ServiceFixture service) {
			this.service = service;
		}

		[Fact]
		public async Task aliveAnswersSystemAndMachineName() {
			JObject alive = JObject.Parse(await service.client.GetStringAsync("/alive"));

			Assert.Equal("Win", (string)alive["system"]);
			Assert.False(string.IsNullOrEmpty((string)alive["servicename"]));
			Assert.Equal(PhotoSyncProperties.Instance.machineName(), (string)alive["servicename"]);
		}
	}
}
