/*
 * Runs the service in-process and checks its HTTP behaviour end to end. ServiceFixture starts
 * Program.Main once on a background thread, and every ServiceTests case shares that server, its
 * settings singleton and its folders. Uploads go through put, which fails on a non-success status,
 * or putRefused, which returns the status instead. startTransfer sends the base64 device and album
 * headers that open a transfer before files are put. Because server and session state are shared,
 * tests use their own device, album or session names so their files land in separate folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PhotoSyncService.PhotoSyncServiceSettings;
using Xunit;

namespace PhotoSyncService.Tests {
	// Starts the service once, as Program does, on a free loopback port; the active receive folder, a second
	// receive folder and the temporary folder lie in a folder of the test's own.
	public class ServiceFixture : IDisposable {
		/// <summary>
		/// The field initializer runs before the constructor changes TMPDIR, so root lies in the
		/// process's original temp folder; the Guid keeps runs apart.
		/// </summary>
		public readonly string root = Path.Combine(Path.GetTempPath(), "receive-" + Guid.NewGuid());
		public readonly string receiveFolder;
		public readonly string secondFolder;
		public readonly string tempFolder;
		public readonly HttpClient client;

		public ServiceFixture() {
			receiveFolder = Directory.CreateDirectory(Path.Combine(root, "active")).FullName;
			secondFolder = Directory.CreateDirectory(Path.Combine(root, "second")).FullName;
			tempFolder = Directory.CreateDirectory(Path.Combine(root, "temp")).FullName;
			// stopTransferRemovesTheTemporaryFile counts files in tempFolder, so this must be set
			// before Main starts the service.
			Environment.SetEnvironmentVariable("TMPDIR", tempFolder);

			// The shared singleton is edited before Main runs, since Main reads the active
			// folder's path only once, when it builds the request delegate. The added folder is
			// why albumList answers two folders.
			PhotoSyncProperties.Instance.receiveFolders().getActiveFolder().path = receiveFolder;
			PhotoSyncProperties.Instance.receiveFolders().Add(new ReceiveFolder() { uuid = "second-uuid", active = false, path = secondFolder, title = "Fotos Ü" });

			// Binding to port 0 lets the system pick a free port, which is released and then
			// handed to Main.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();

			// Main blocks in scheduler.Start, so it runs on a background thread that ends with the
			// test process.
			new Thread(() => Program.Main(new string[] { port.ToString() })) { IsBackground = true }.Start();
			client = new HttpClient() { BaseAddress = new Uri("http://127.0.0.1:" + port) };

			// Polls /alive until the server answers: attempts 0 to 49 are caught and retried after
			// 100 ms, so the fifty-first failure escapes and fails the fixture after about five
			// seconds.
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
			// Removes all three folders; the server itself keeps running until the process exits.
			Directory.Delete(root, true);
		}
	}

	public class ServiceTests : IClassFixture<ServiceFixture> {
		private ServiceFixture service;

		public ServiceTests(ServiceFixture service) {
			this.service = service;
		}

		private static string base64(string text) {
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
		}

		private HttpRequestMessage putRequest(string path, string body, params string[] headers) {
			HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Put, path) { Content = new StringContent(body) };
			// Headers come as name, value pairs, so ("X-Session", "s1") adds one header; an odd
			// count would index past the end.
			for (int i = 0; i < headers.Length; i += 2) {
				request.Headers.Add(headers[i], headers[i + 1]);
			}
			return request;
		}

		// Sends a PUT and returns the page it answers.
		private async Task<string> put(string path, string body, params string[] headers) {
			HttpResponseMessage response = await service.client.SendAsync(putRequest(path, body, headers));
			response.EnsureSuccessStatusCode();
			return await response.Content.ReadAsStringAsync();
		}

		// Sends a PUT that the service is expected to refuse, and returns the status it answers within a second.
		private async Task<HttpStatusCode> putRefused(string path, string body, params string[] headers) {
			// If no answer comes within a second, the cancelled send throws and fails the test
			// instead of hanging it.
			using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1))) {
				return (await service.client.SendAsync(putRequest(path, body, headers), timeout.Token)).StatusCode;
			}
		}

		private Task<string> startTransfer(string device, string album, params string[] headers) {
			// The device and album headers come first, then any extra pairs the test passes.
			return put("/startTransfer", "", new string[] { "X-PhotoSync-DeviceName", base64(device), "X-PhotoSync-AlbumName", base64(album) }.Concat(headers).ToArray());
		}

		[Fact]
		public async Task aliveAnswersSystemAndMachineName() {
			JObject alive = JObject.Parse(await service.client.GetStringAsync("/alive"));

			Assert.Equal("Win", (string)alive["system"]);
			Assert.False(string.IsNullOrEmpty((string)alive["servicename"]));
			// The service name must match the settings' MachineName or, without one, the computer
			// name.
			Assert.Equal(PhotoSyncProperties.Instance.machineName(), (string)alive["servicename"]);
		}

		[Fact]
		public async Task albumListNamesEachReceiveFolderWithItsTitleWhole() {
			JObject albums = JObject.Parse(await service.client.GetStringAsync("/albumList"));

			Assert.Equal("folder", (string)albums["mode"]);
			JArray folders = (JArray)albums["folders"];
			// This count holds only when settings.json lists a single folder, the fixture adding
			// the second.
			Assert.Equal(2, folders.Count);
			Assert.True((bool)folders[0]["FolderActive"]);
			Assert.Equal(service.receiveFolder, (string)folders[0]["FolderPath"]);
			Assert.Equal("second-uuid", (string)folders[1]["FolderUuid"]);
			Assert.False((bool)folders[1]["FolderActive"]);
			Assert.Equal("Fotos Ü", (string)folders[1]["FolderTitle"]);
		}

		[Fact]
		public async Task startTransferTakesHeadersAndTargetAlbum() {
			// The target album id selects the second folder, and ':' in the device and '/' in the
			// album are saved as '_', giving My_Phone/Trip_2026.
			Assert.Contains("<div>OK</div>", await startTransfer("My:Phone", "Trip/2026", "X-PhotoSync-TargetAlbumId", "second-uuid", "X-PhotoSync-Create-Subdirs", "true"));
			await put("/a.jpg", "album");

			Assert.Equal("album", File.ReadAllText(Path.Combine(service.secondFolder, "My_Phone", "Trip_2026", "a.jpg")));
		}

		[Fact]
		public async Task startTransferReadsBodyLinesAndKeepsActiveFolderForUnknownAlbumId() {
			// With no device or album headers, the first two body lines name them; '?' and '%'
			// turn into '_'. The unknown album id leaves the active folder as target.
			await put("/startTransfer", "Body?Phone\nBody%Album\n1\nModel\n", "X-PhotoSync-TargetAlbumId", "unknown-uuid", "X-PhotoSync-Create-Subdirs", "true");
			await put("/b.jpg", "lines");

			Assert.Equal("lines", File.ReadAllText(Path.Combine(service.receiveFolder, "Body_Phone", "Body_Album", "b.jpg")));
		}

		[Fact]
		public async Task fileIsSavedUnderItsNameWithRecordingTime() {
			await startTransfer("Phone", "Files", "X-PhotoSync-Create-Subdirs", "true");
			// The decoded X-PhotoSync-FileName replaces the name in the URL, and X-RecordTime
			// gives seconds since 1970 that become the file's last write time.
			Assert.Contains("<div>OK</div>", await put("/upload", "photo", "X-PhotoSync-FileName", base64("IMG 1.jpg"), "X-RecordTime", "1600000000"));
			// A file name that isn't valid base64 is used as sent.
			await put("/upload", "plain", "X-PhotoSync-FileName", "not base64!");

			string saved = Path.Combine(service.receiveFolder, "Phone", "Files", "IMG 1.jpg");
			Assert.Equal("photo", File.ReadAllText(saved));
			Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1600000000).UtcDateTime, File.GetLastWriteTimeUtc(saved));
			Assert.Equal("plain", File.ReadAllText(Path.Combine(service.receiveFolder, "Phone", "Files", "not base64!")));
		}

		[Fact]
		public async Task nameClashReplacesSameSizeAndNumbersOtherSizes() {
			await startTransfer("Phone", "Clash", "X-PhotoSync-Create-Subdirs", "true");
			// Traced by size: 11111 creates c.jpg, 22222 has the same 5 bytes and replaces it, 333
			// differs and becomes c_1.jpg, 4444 matches neither and becomes c_2.jpg, and 555
			// matches c_1.jpg's 3 bytes and replaces it, leaving three files.
			await put("/c.jpg", "11111");
			await put("/c.jpg", "22222");
			await put("/c.jpg", "333");
			await put("/c.jpg", "4444");
			await put("/c.jpg", "555");

			string folder = Path.Combine(service.receiveFolder, "Phone", "Clash");
			Assert.Equal("22222", File.ReadAllText(Path.Combine(folder, "c.jpg")));
			Assert.Equal("555", File.ReadAllText(Path.Combine(folder, "c_1.jpg")));
			Assert.Equal("4444", File.ReadAllText(Path.Combine(folder, "c_2.jpg")));
			Assert.Equal(3, Directory.GetFiles(folder).Length);
		}

		[Fact]
		public async Task subfoldersAndFlatTransfersSaveUnderTheReceiveFolder() {
			await startTransfer("Phone", "Sub", "X-PhotoSync-Create-Subdirs", "true");
			// Target subfolders replace the device and album folders, so the file lands at x/y
			// under the receive folder.
			await put("/d.jpg", "sub", "X-PhotoSync-TargetSubfolders", base64("x/y"));
			// With Create-Subdirs false, files go straight into the receive folder.
			await startTransfer("Phone", "Flat", "X-PhotoSync-Create-Subdirs", "false");
			await put("/e.jpg", "flat");

			Assert.Equal("sub", File.ReadAllText(Path.Combine(service.receiveFolder, "x", "y", "d.jpg")));
			Assert.Equal("flat", File.ReadAllText(Path.Combine(service.receiveFolder, "e.jpg")));
		}

		[Fact]
		public async Task uploadThatCannotBeSavedIsRefused() {
			await startTransfer("Phone", "Outside", "X-PhotoSync-Create-Subdirs", "true");
			// A subfolder leading out of the receive folder is answered 403 Forbidden, and nothing
			// is created beside it.
			Assert.Equal(HttpStatusCode.Forbidden, await putRefused("/f.jpg", "outside", "X-PhotoSync-TargetSubfolders", base64("../escaped")));
			Assert.False(Directory.Exists(Path.Combine(service.root, "escaped")));

			// A file stands where the device's folder would be created.
			await startTransfer("Phone", "Flat", "X-PhotoSync-Create-Subdirs", "false");
			// Saves a flat file named Taken, so the device folder for "Taken" cannot be created
			// and the next upload answers 500.
			await put("/Taken", "file");
			await startTransfer("Taken", "Album", "X-PhotoSync-Create-Subdirs", "true");
			Assert.Equal(HttpStatusCode.InternalServerError, await putRefused("/g.jpg", "blocked"));
		}

		[Fact]
		public async Task sessionsKeepTheirOwnDeviceAlbumAndFolder() {
			await startTransfer("One", "First", "X-Session", "s1", "X-PhotoSync-Create-Subdirs", "true");
			await startTransfer("Two", "Second", "X-Session", "s2", "X-PhotoSync-TargetAlbumId", "second-uuid", "X-PhotoSync-Create-Subdirs", "true");
			await put("/g.jpg", "one", "X-Session", "s1");
			await put("/h.jpg", "two", "X-Session", "s2");
			await put("/i.jpg", "one again", "X-Session", "s1");
			// A session that never sent startTransfer is answered 409 Conflict.
			Assert.Equal(HttpStatusCode.Conflict, await putRefused("/j.jpg", "never started", "X-Session", "s3"));

			// A session's temporary file stays in the save folder, whatever the session is called.
			File.WriteAllText(Path.Combine(service.root, "kept.tmp"), "kept");
			await startTransfer("Three", "Third", "X-Session", "/../../../../kept", "X-PhotoSync-Create-Subdirs", "true");
			await put("/k.jpg", "three", "X-Session", "/../../../../kept");
			Assert.True(File.Exists(Path.Combine(service.root, "kept.tmp")));

			Assert.Equal("one", File.ReadAllText(Path.Combine(service.receiveFolder, "One", "First", "g.jpg")));
			// Session s2 chose the second folder and s1 kept the active one, though their puts
			// were interleaved.
			Assert.Equal("two", File.ReadAllText(Path.Combine(service.secondFolder, "Two", "Second", "h.jpg")));
			Assert.Equal("one again", File.ReadAllText(Path.Combine(service.receiveFolder, "One", "First", "i.jpg")));
		}

		[Fact]
		public async Task stopTransferRemovesTheTemporaryFile() {
			await startTransfer("Phone", "Stop", "X-Session", "stop", "X-PhotoSync-Create-Subdirs", "true");
			// An empty file is not saved, and its temporary file stays until the transfer stops.
			Assert.Equal(HttpStatusCode.InternalServerError, await putRefused("/empty.jpg", "", "X-Session", "stop"));
			Assert.NotEmpty(Directory.GetFiles(service.tempFolder));

			Assert.Contains("<div>OK</div>", await put("/stopTransfer", "", "X-Session", "stop"));
			// After stopTransfer, the temporary file left by the refused empty upload is gone from
			// tempFolder.
			Assert.Empty(Directory.GetFiles(service.tempFolder));
		}
	}
}
