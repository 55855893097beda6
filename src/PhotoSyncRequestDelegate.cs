/*
 * Serves a photo-upload HTTP protocol on a Kayak server: GET /albumList and GET /alive answer with
 * JSON, PUT /startTransfer opens a transfer session, PUT /stopTransfer closes it, and any other
 * PUT URI uploads one file. A session is keyed by the X-Session header, or by the fixed key
 * "default" when that header is absent. /startTransfer fills five dictionaries (target path,
 * album, device, counter, expected count) that later uploads read through the *ForRequest helpers.
 * Uploads stream through a BufferedFileWriter into a temporary file; its completion callback
 * resolves name collisions, moves the file into place, adjusts permissions and timestamps, then
 * replies. The body of OnRequest runs while holding threadLock, and an upload in a session that
 * was never started is refused with 409 Conflict.
 */
using System;
using System.Text;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using Kayak;
using Kayak.Http;
using System.Globalization;
using System.Threading;
using System.Text.RegularExpressions;

namespace PhotoSyncService {
	/// <summary>
	/// Handles each incoming request; the nested classes adapt Kayak's push-style body streams to a
	/// whole string, to a file on disk, or to a one-shot response body.
	/// </summary>
	public class PhotoSyncRequestDelegate : IHttpRequestDelegate {
		/// <summary>
		/// Writes a request body to a file as it arrives and, at the end, hands the file path to
		/// resultCallback while leaving the file on disk for that callback to move or delete.
		/// </summary>
		public class BufferedFileWriter  : IDataConsumer {
			private Action<string> resultCallback;
			private Action<Exception> errorCallback;
			private string tempfile = null;
			private BinaryWriter binWriter = null;
			/// <summary>
			/// If the file cannot be created the exception is swallowed: binWriter stays null, so
			/// OnData discards every chunk, while tempfile still holds the name and OnEnd still
			/// reports it.
			/// </summary>
			public BufferedFileWriter(string tempfilename, Action<string> resultCallback, Action<Exception> errorCallback) {
				this.resultCallback = resultCallback;
				this.errorCallback = errorCallback;

				try {
					tempfile = tempfilename;
					binWriter = new BinaryWriter( File.Open(tempfile, FileMode.Create));
				}
				catch(Exception) {
				}
			}

			/// <summary>
			/// Copies exactly data.Count bytes starting at data.Offset, so bytes of the backing
			/// array outside the segment are never written. Returning false tells Kayak the chunk
			/// was consumed synchronously and the continuation will not be called.
			/// </summary>
			public bool OnData(ArraySegment<byte> data, Action continuation) {
				if (binWriter != null) {
					byte[] buf = new byte[data.Count];
					Buffer.BlockCopy( data.Array, data.Offset, buf, 0, data.Count );
					binWriter.Write(buf);
				}

				return false;
			}

			/// <summary>
			/// Nulling both fields makes a repeated call, or the later finalizer run, do nothing
			/// for this writer.
			/// </summary>
			public void closeAndDelete() {
				if (binWriter != null) binWriter.Close ();
				binWriter = null;

				if (tempfile != null) File.Delete(tempfile);
				tempfile = null;
			}

			public void OnError(Exception error) {
				closeAndDelete ();
				errorCallback(error);
			}

			/// <summary>
			/// binWriter is closed but not nulled and tempfile is kept, so the finalizer later
			/// closes it again and deletes whatever is still at that path; after a successful move
			/// nothing is there and the delete has no effect.
			/// </summary>
			public void OnEnd() {
				if (binWriter != null) binWriter.Close();
				resultCallback(tempfile);
			}

			/// <summary>
			/// Last-chance cleanup when the writer is collected; delete failures are ignored
			/// because an exception escaping a finalizer would terminate the process.
			/// </summary>
			~BufferedFileWriter() {
				if (binWriter != null) binWriter.Close();

				try
				{
					if (tempfile != null) File.Delete (tempfile);
				}
				catch(Exception) {
				}
			}
		}

		/// <summary>
		/// Collects a whole request body and delivers it as one UTF-8 string; used for the small
		/// control requests /startTransfer and /stopTransfer.
		/// </summary>
		public class BufferedConsumer : IDataConsumer {
			private Action<string> resultCallback;
			private Action<Exception> errorCallback;
			/// <summary>
			/// Segments are kept in arrival order and only joined in OnEnd.
			/// </summary>
			private List<ArraySegment<byte>> buffer = new List<ArraySegment<byte>>();

			public BufferedConsumer(Action<string> resultCallback, Action<Exception> errorCallback) {
				this.resultCallback = resultCallback;
				this.errorCallback = errorCallback;
			}

			public bool OnData(ArraySegment<byte> data, Action continuation) {

				buffer.Add(data);

				return false;
			}

			public void OnError(Exception error) {
				errorCallback(error);
			}

			/// <summary>
			/// SelectMany enumerates each segment's own range, so chunks "Pho" and "ne" decode to
			/// "Phone"; decoding after joining also keeps a multi-byte character split across two
			/// chunks intact.
			/// </summary>
			public void OnEnd() {
				string combined = Encoding.UTF8.GetString(buffer.SelectMany(b => b).ToArray());

				resultCallback(combined);
			}
		}

		/// <summary>
		/// Response body source that delivers its entire payload in a single OnData call followed
		/// by OnEnd, synchronously inside Connect.
		/// </summary>
		public class BufferedProducer : IDataProducer {
			private ArraySegment<byte> data;

			/// <summary>
			/// Strings are encoded as UTF-8 unless another Encoding is passed; every constructor
			/// ends in the ArraySegment one.
			/// </summary>
			public BufferedProducer(string data)
				: this(data, Encoding.UTF8) {
			}

			public BufferedProducer(string data, Encoding encoding)
				: this(encoding.GetBytes(data)) {
			}

			public BufferedProducer(byte[] data)
				: this(new ArraySegment<byte>(data)) {
			}

			public BufferedProducer(ArraySegment<byte> data) {
				this.data = data;
			}

			/// <summary>
			/// Passes null as the continuation and returns null, so the caller has nothing to
			/// cancel or dispose.
			/// </summary>
			public IDisposable Connect(IDataConsumer channel) {
				channel.OnData(this.data, null);
				channel.OnEnd();

				return null;
			}
		}

		/// <summary>
		/// Transfer lifecycle values held in transferState: 0 before any transfer, 1 after
		/// /startTransfer, 2 after /stopTransfer or an error.
		/// </summary>
		private const int transferStateNone = 0;
		private const int transferStateBegin = 1;
		private const int transferStateEnd = 2;

		/// <summary>
		/// volatile so a thread calling getTransferState sees the latest value written by the
		/// request handler without taking threadLock.
		/// </summary>
		private volatile int transferState = PhotoSyncRequestDelegate.transferStateNone;
		private volatile bool openAfterTransfer = false;

		/// <summary>
		/// Per-session data written by /startTransfer and read by the *ForRequest helpers; all five
		/// use the same session key, either the X-Session header value or "default".
		/// </summary>
		Dictionary<String, String> deviceNames;
		Dictionary<String, String> folderNames;
		Dictionary<String, String> targetPaths;
		Dictionary<String, short> fileCounters;
		Dictionary<String, short> filesToTransfer;
		Thread rotatorThread = null;

		/// <summary>
		/// At most one upload writer per session key; Dictionary.Add in
		/// addBufferedFileWriterForRequest keeps the first entry when the key already exists.
		/// </summary>
		public Dictionary<String, PhotoSyncRequestDelegate.BufferedFileWriter> bufferedFileWriters;

		private string deviceType = null;
		private double timestamp = 0;
		private float percentage = 0;

		private object threadLock = new Object();
		private bool flatSave = false;
		/// <summary>
		/// Path of the temp file chosen by the most recent upload in any session, so /stopTransfer
		/// can delete it.
		/// </summary>
		private String tempstoragefilename = "";
		private string lastSavedFile;

		/// <summary>
		/// Minimal XHTML page for text/html replies; {0} receives the status word OK or ERROR. The
		/// template is pure ASCII, so its character count equals its UTF-8 byte count, which the
		/// Content-Length headers rely on.
		/// </summary>
		const string responseBody =
			 "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.1//EN\"\n"+
			 "\"http://www.w3.org/TR/xhtml11/DTD/xhtml11.dtd\">\n" +
			 "<html>\n" +
			 "<body>\n" +
			 "<div>{0}</div>\n" +
			 "</body>\n" +
			 "</html>";

		/// <summary>
		/// Starts with empty session tables; until /startTransfer runs, the lookup helpers throw
		/// KeyNotFoundException for every key.
		/// </summary>
		public PhotoSyncRequestDelegate(String savePath) {
			deviceNames = new Dictionary<String, String>();
			folderNames = new Dictionary<String, String>();
			targetPaths = new Dictionary<String, String>();
			fileCounters = new Dictionary<String, short>();
			filesToTransfer = new Dictionary<String, short>();
			bufferedFileWriters = new Dictionary<String, PhotoSyncRequestDelegate.BufferedFileWriter>();
		}

		public int getTransferState() {
			return transferState;
		}

		/// <summary>
		/// Called with transferStateBegin on /startTransfer and with transferStateEnd on
		/// /stopTransfer or on an error path.
		/// </summary>
		public void setTransferState(int aTransferState, HttpRequestHead request, bool isError = false) {
			this.transferState = aTransferState;
		}

		/// <summary>
		/// Closes and deletes the temp file of every registered writer still present when the
		/// handler is collected. Keys are gathered first because removing from a Dictionary while
		/// enumerating it throws InvalidOperationException.
		/// </summary>
		~PhotoSyncRequestDelegate() {
			List<string> toremove = new List<string>();

			foreach (KeyValuePair<string, PhotoSyncRequestDelegate.BufferedFileWriter> kvp in bufferedFileWriters) {
				if (kvp.Value != null) {
					kvp.Value.closeAndDelete();
					toremove.Add(kvp.Key);
				}
			}

			foreach (string s in toremove) {
				try {
					bufferedFileWriters.Remove (s);
				}
				catch(Exception) {
				}
			}
		}

		/// <summary>
		/// Cleanup for /stopTransfer: closes and deletes the session writer's file, drops the
		/// writer from bufferedFileWriters, then deletes tempstoragefilename. If the session has no
		/// writer the lookup throws and the outer catch ends the method before the last step.
		/// </summary>
		public void deleteTempStorageFile(HttpRequestHead request) {
			try {
				PhotoSyncRequestDelegate.BufferedFileWriter fw = bufferedFileWriterForRequest(sessionForRequest(request));
				if (fw != null) {
					fw.closeAndDelete ();
					string keyToRemove = "";

					// The writer is found again by reference because the key it was registered
					// under is not kept alongside it.
					foreach (KeyValuePair<string, PhotoSyncRequestDelegate.BufferedFileWriter> kvp in bufferedFileWriters) {
						if (kvp.Value == fw) {
							keyToRemove = kvp.Key;
						}
					}

					try {
						bufferedFileWriters.Remove (keyToRemove);
					}
					catch(Exception) {
					}

					fw = null;
				}

				if (File.Exists(tempstoragefilename)) {
					File.Delete(tempstoragefilename);
				}
			}
			catch(Exception) {
			}

		}

		/// <summary>
		/// Creates missing ancestors first, recursing upward until an existing folder or the root,
		/// then the folder itself; any failure surfaces as a plain Exception naming the path, which
		/// the upload path turns into 500.
		/// </summary>
		protected void CreateDirectory(DirectoryInfo dirInfo)
		{
			try {
				if (dirInfo.Parent != null && !dirInfo.Exists) CreateDirectory(dirInfo.Parent);
				if (!dirInfo.Exists) dirInfo.Create();
			}
			catch (Exception) {
				throw new Exception("Error creating directory " + dirInfo.ToString());
			}
		}

		/// <summary>
		/// Treats timestamp as seconds since the Unix epoch in UTC (ToLocalTime assumes UTC for an
		/// Unspecified DateTime) and returns local time; 86400 yields one day after the epoch,
		/// shifted to the local zone.
		/// </summary>
		private static DateTime UnixTimestampToDateTime( double timestamp ){
			DateTime unixStart = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			return unixStart.AddSeconds(timestamp).ToLocalTime();
		}

		/// <summary>
		/// Like the other *ForRequest lookups, the key starts as "default" and is replaced by the
		/// value of an X-Session header matched case-insensitively; the indexer throws
		/// KeyNotFoundException when /startTransfer has not stored that key.
		/// </summary>
		protected short filesToTransferForRequest(HttpRequestHead request) {
			String identifier = getDefaultIdentifier(request);

			try {
				foreach (String k in request.Headers.Keys) {
					if (k.ToLower().Equals("x-session")) {
						identifier = request.Headers[k];
					}
				}
			}
			catch(Exception) {
			}

			return filesToTransfer[identifier];
		}

		protected string deviceNameForRequest(HttpRequestHead request) {
			String identifier = getDefaultIdentifier(request);

			try {
				foreach (String k in request.Headers.Keys) {
					if (k.ToLower().Equals("x-session")) {
						identifier = request.Headers[k];
					}
				}
			}
			catch(Exception) {
			}

			return deviceNames[identifier];
		}

		protected string folderNameForRequest(HttpRequestHead request) {
			String identifier = getDefaultIdentifier(request);

			try {
				foreach (String k in request.Headers.Keys) {
					if (k.ToLower().Equals("x-session")) {
						identifier = request.Headers[k];
					}
				}
			}
			catch(Exception) {
			}

			return folderNames[identifier];
		}

		protected string tempFileNameForRequest(HttpRequestHead request) {
			String identifier = getDefaultIdentifier(request);

			try {
				foreach (String k in request.Headers.Keys) {
					if (k.ToLower().Equals("x-session")) {
						identifier = request.Headers[k];
					}
				}
			}
			catch(Exception) {
			}

			// The session key is made file-name safe, so session "a/b" gives ".writing-a_b.tmp";
			// the name depends only on the session, so later uploads of the same session into the
			// same folder reuse it.
			return ".writing-" + MakeValidFileName(identifier) + ".tmp";
		}

		/// <summary>
		/// Returns the raw session key, used for bufferedFileWriters and for the 409 check on
		/// uploads.
		/// </summary>
		protected string sessionForRequest(HttpRequestHead request) {
			String identifier = getDefaultIdentifier(request);

			try {
				foreach (String k in request.Headers.Keys) {
					if (k.ToLower().Equals("x-session")) {
						identifier = request.Headers[k];
					}
				}
			}
			catch(Exception) {
			}

			return identifier;
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate key; the catch leaves the earlier writer registered
		/// and the new one unregistered.
		/// </summary>
		public void addBufferedFileWriterForRequest(PhotoSyncRequestDelegate.BufferedFileWriter fw, string session) {
			try {
				bufferedFileWriters.Add (session, fw);
			}
			catch(Exception) {
			}
		}

		/// <summary>
		/// Throws KeyNotFoundException when the session has no writer; both callers wrap the call
		/// in try/catch.
		/// </summary>
		public PhotoSyncRequestDelegate.BufferedFileWriter bufferedFileWriterForRequest(string session) {
			return bufferedFileWriters [session];
		} 

		protected string targetPathForRequest(HttpRequestHead request) {
			String identifier = getDefaultIdentifier(request);

			try {
				foreach (String k in request.Headers.Keys) {
					if (k.ToLower().Equals("x-session")) {
						identifier = request.Headers[k];
					}
				}
			}
			catch(Exception) {
			}

			return targetPaths[identifier];
		}

		/// <summary>
		/// With addValue nonzero, adds it to the stored counter and writes it back before
		/// returning; counter 3 with addValue 1 becomes 4, and a later -1 from X-NoCount restores
		/// 3. In an unchecked context 32767 + 1 wraps to -32768.
		/// </summary>
		protected short fileCounterForRequest(HttpRequestHead request, short addValue = 0) {
			String identifier = getDefaultIdentifier(request);

			try {
				foreach (String k in request.Headers.Keys) {
					if (k.ToLower().Equals("x-session")) {
						identifier = request.Headers[k];
					}
				}
			}
			catch(Exception) {
			}
			
			if (addValue != 0) {
				Int16 count = fileCounters [identifier];
				count += addValue;

				fileCounters [identifier] = count;
			}

			return fileCounters[identifier];
		}

		/// <summary>
		/// Returns the same key for every request, so all requests without X-Session share one
		/// session.
		/// </summary>
		protected string getDefaultIdentifier(HttpRequestHead request) {
			string identifier = "default";
			return identifier;
		}

		/// <summary>
		/// Both paths are made absolute and normalized, then given exactly one trailing separator
		/// before a case-insensitive prefix test, so "/data/photos/a" passes for base
		/// "/data/photos" while "/data/photos2" and "/data/photos/../x" fail. An empty argument
		/// means the current directory, and any path error yields false.
		/// </summary>
		private static bool IsInsideFolder(string baseFolder, string path) {
			try {
				string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				string fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}
			catch(Exception) {
				return false;
			}
		}

		/// <summary>
		/// Replaces each run of characters invalid in file names with one underscore, and likewise
		/// a trailing run of dots with any invalid characters before it, so "a//b" becomes "a_b"
		/// and "x.." becomes "x_". The invalid set comes from the running platform.
		/// </summary>
		private static String MakeValidFileName( String name ) {
			String invalidChars = Regex.Escape( new String( Path.GetInvalidFileNameChars() ) );
			String invalidReStr = String.Format(@"([{0}]*\.+$)|([{0}]+)", invalidChars );
			return Regex.Replace( name, invalidReStr, "_" );
		}

		/// <summary>
		/// Sends the ERROR page with the given status line, such as "404 Not Found".
		/// </summary>
		private static void sendErrorResponse(IHttpResponseDelegate response, string status) {
			var responseText = string.Format(responseBody, "ERROR");
			var responseHead = new HttpResponseHead() {
				Status = status,
				Headers = new Dictionary<String, String> {
					{ "Content-Type", "text/html" },
					{ "Content-Length", responseText.Length.ToString() },
					{ "charset", "UTF-8" }
				}
			};

			response.OnResponse(responseHead, new BufferedProducer(responseText));
		}

		/// <summary>
		/// Dispatches on method and URI; GET branches answer directly, while PUT branches connect
		/// requestBody to a consumer and reply from its completion callback.
		/// </summary>
		public void OnRequest(HttpRequestHead request, IDataProducer requestBody, IHttpResponseDelegate response) {
			lock (threadLock) {

				string nameOfDevice = null;
				string nameOfFolder = null;
				// Default destination is the active receive folder; /startTransfer may replace it
				// via X-PhotoSync-TargetAlbumId.
				string nameOfPath = PhotoSyncService.PhotoSyncServiceSettings.PhotoSyncProperties.Instance.receiveFolders().getActiveFolder().path;
				short numberOfFiles = 0;

				if (request.Method == "GET") {
					// Lists every configured receive folder with uuid, active flag, path and title
					// under mode "folder".
					if (request.Uri == "/albumList") {
						try {
							List<Dictionary<string, Object> > folders = new List<Dictionary<string, Object> >();

							foreach (PhotoSyncService.PhotoSyncServiceSettings.ReceiveFolder folder in PhotoSyncService.PhotoSyncServiceSettings.PhotoSyncProperties.Instance.receiveFolders()) {
								folders.Add( new Dictionary<string, Object>() { { "FolderUuid", folder.uuid }, { "FolderActive", folder.active }, { "FolderPath", folder.path }, { "FolderTitle", folder.title }} );
							}

							Dictionary<String, Object> resultDictionary = new Dictionary<String, Object>() {
								{ "mode", "folder" },
								{ "folders", folders }
							};

							// TypeNameHandling.None keeps $type entries out of the JSON, so the
							// output holds only the listed keys.
							string json = JsonConvert.SerializeObject(resultDictionary, Newtonsoft.Json.Formatting.Indented, 
								new JsonSerializerSettings { 
									TypeNameHandling = TypeNameHandling.None, 
									TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple } );


							var responseText = json;
							// Content-Length counts UTF-8 bytes rather than characters because
							// folder paths and titles may contain non-ASCII text.
							var responseHead = new HttpResponseHead() {
								Status = "200 OK",
								Headers = new Dictionary<String, String> {
									{ "Content-Type", "application/json" },
									{ "Pragma", "no-cache"},
									{ "Cache-Control", "no-cache, pre-check=0, post-check=0"},
									{ "Content-Length", Encoding.UTF8.GetByteCount(responseText).ToString() },
									{ "Vary", "Accept-Encoding" },
									{ "charset", "UTF-8" }
								}
							};

							// Returning here skips the catch; only an exception before this point
							// produces the 500 page.
							response.OnResponse(responseHead, new BufferedProducer(responseText));
							return;
						}
						catch(Exception) {
							sendErrorResponse(response, "500 Internal Server Error");
						}
					}
					else
					if (request.Uri == "/alive") {
						// Reports a fixed platform string and the configured machine name as JSON.
						try {
							Dictionary<String, Object> resultDictionary = new Dictionary<String, Object>() {
								{ "system", "Win" },
								{ "servicename", PhotoSyncService.PhotoSyncServiceSettings.PhotoSyncProperties.Instance.machineName() }
							};

							string json = JsonConvert.SerializeObject(resultDictionary, Newtonsoft.Json.Formatting.Indented, 
								new JsonSerializerSettings { 
									TypeNameHandling = TypeNameHandling.None, 
									TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple } );


							var responseText = json;
							var responseHead = new HttpResponseHead() {
								Status = "200 OK",
								Headers = new Dictionary<String, String> {
									{ "Content-Type", "application/json" },
									{ "Pragma", "no-cache"},
									{ "Cache-Control", "no-cache, pre-check=0, post-check=0"},
									{ "Content-Length", Encoding.UTF8.GetByteCount(responseText).ToString() },
									{ "Vary", "Accept-Encoding" },
									{ "charset", "UTF-8" }
								}
							};

							response.OnResponse(responseHead, new BufferedProducer(responseText));
							return;
						}
						catch(Exception) {
							sendErrorResponse(response, "500 Internal Server Error");
						}
					}
					else {
						// Any other GET URI gets the ERROR page with 404.
						sendErrorResponse(response, "404 Not Found");
					}
				} 
				else if (request.Method == "PUT") {

					// Opens or restarts a session: metadata comes from X-PhotoSync-* headers, with
					// the request body as fallback, and is stored per session before replying OK.
					if (request.Uri == "/startTransfer") {

						requestBody.Connect(new BufferedConsumer(bufferedBody => {

							// Replaces any of , : / \ ? ! ' % & $ § ´ ` ^ with an underscore so
							// the names can serve as folder names; "My Phone: 2" becomes "My
							// Phone_ 2".
							Regex regexsubst = new Regex("[,:\\/\\\\\\?!'%&\\$§´`\\^]", ((RegexOptions.IgnoreCase | RegexOptions.Multiline)));

							try {
								setTransferState(transferStateBegin, request);

								try {
									// Device and album header values are Base64 of UTF-8 text. One
									// try covers the whole loop, so an exception from one header
									// (bad Base64, unparsable file count) stops processing of the
									// headers after it.
									foreach (String k in request.Headers.Keys) {
										if (k.ToLower().Equals("x-photosync-devicename")) {
											nameOfDevice = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers[k]));

											// device names are expected to be a valid posix folder names
											nameOfDevice = regexsubst.Replace(nameOfDevice, "_");
										}
										else
										if (k.ToLower().Equals("x-photosync-albumname")) {
											nameOfFolder = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers[k]));

											// device names are expected to be a valid posix folder names
											nameOfFolder = regexsubst.Replace(nameOfFolder, "_");
										}
										else
										if (k.ToLower().Equals("x-photosync-create-subdirs")) {
											string value = request.Headers[k];

											// Only "true" in any case keeps per-device and
											// per-album subfolders; any other value turns on flat
											// saving. flatSave is a handler-wide field, so it
											// applies to later uploads of every session.
											if (value.ToLower().Equals("true")) {
												flatSave = false;
											}
											else {
												flatSave = true;
											}
										}
										else
										if (k.ToLower().Equals("x-photosync-targetalbumid")) {
											// An unknown uuid returns null and leaves the active
											// folder as destination.
											PhotoSyncService.PhotoSyncServiceSettings.ReceiveFolder folder = PhotoSyncService.PhotoSyncServiceSettings.PhotoSyncProperties.Instance.receiveFolders().folderForUuid(request.Headers[k]);
											if (folder != null)
												nameOfPath = folder.path;
										}
										else
										if (k.ToLower().Equals("x-photosync-filecount")) {
											// short.Parse throws for non-numeric text or values
											// above 32767; an empty header leaves the count at 0.
											if (request.Headers[k].Length > 0) {
												numberOfFiles = short.Parse(request.Headers[k]);
											}
										}
										else
										if (k.ToLower().Equals("x-photosync-devicemodel")) {
											deviceType = request.Headers[k];
										}
									}
								}
								catch(Exception) {
								}


								if (nameOfDevice == null || nameOfDevice.Length == 0) {
									int linecount = 1;

									using (StringReader reader = new StringReader(bufferedBody))
									{
										string line = string.Empty;

										do
										{
											line = reader.ReadLine();

											if (line != null) {
												switch (linecount) {
													case 1:
														nameOfDevice = line;
														// device names are expected to be a valid posix folder names
														nameOfDevice = regexsubst.Replace(nameOfDevice, "_");

														break;

													case 2:
														nameOfFolder = line;
														// device names are expected to be a valid posix folder names
														nameOfFolder = regexsubst.Replace(nameOfFolder, "_");

														break;

													case 3:
														if (line.Length > 0) {
															numberOfFiles = short.Parse(line);
														}
														break;

													case 4:
														deviceType = line;
													break;
												}

												linecount++;
											}

										} while (line != null);
									}
								}

								// Only a null path is rejected; a path that does not exist yet is
								// accepted and created on the first upload.
								if (!Directory.Exists(nameOfPath)) {
									if (nameOfPath == null) {
										setTransferState(transferStateEnd, request, true);
										sendErrorResponse(response, "500 Internal Server Error");
										return;
									}
								}

								bool newEntry = true;

								// Remove-then-Add replaces stored values, so a repeated
								// /startTransfer for the same session resets its counter to 0
								// instead of throwing on a duplicate key.
								try {
									foreach (String k in request.Headers.Keys) {
										if (k.ToLower().Equals("x-session")) {

											targetPaths.Remove(request.Headers[k]);
											targetPaths.Add(request.Headers[k], nameOfPath);

											folderNames.Remove(request.Headers[k]);
											folderNames.Add(request.Headers[k], nameOfFolder);

											deviceNames.Remove(request.Headers[k]);
											deviceNames.Add(request.Headers[k], nameOfDevice);

											fileCounters.Remove(request.Headers[k]);
											fileCounters.Add(request.Headers[k], 0);

											filesToTransfer.Remove(request.Headers[k]);
											filesToTransfer.Add(request.Headers[k], numberOfFiles);

											newEntry = false;
										}
									}
								}
								catch(Exception) {
								}

								// No X-Session header was seen, so the session is stored under the
								// default key.
								if (newEntry) {
									targetPaths.Remove(getDefaultIdentifier(request));
									targetPaths.Add( getDefaultIdentifier( request ), nameOfPath);

									folderNames.Remove(getDefaultIdentifier(request));
									folderNames.Add( getDefaultIdentifier( request ), nameOfFolder);

									deviceNames.Remove(getDefaultIdentifier(request));
									deviceNames.Add( getDefaultIdentifier( request ), nameOfDevice);

									fileCounters.Remove(getDefaultIdentifier(request));
									fileCounters.Add( getDefaultIdentifier( request ), 0);

									filesToTransfer.Remove(getDefaultIdentifier(request));
									filesToTransfer.Add( getDefaultIdentifier( request ), numberOfFiles);
								}

								var responseText = string.Format(responseBody, "OK");
								var responseHead = new HttpResponseHead() {
									Status = "200 OK",
									Headers = new Dictionary<String, String> {
										{ "Content-Type", "text/html" },
										{ "Pragma", "no-cache"},
										{ "Cache-Control", "no-cache, pre-check=0, post-check=0"},
									    { "Content-Length", responseText.Length.ToString() },
									    { "Vary", "Accept-Encoding" },
											{ "charset", "UTF-8" }
								    }
								};

								response.OnResponse(responseHead, new BufferedProducer(responseText));
							}
							catch(Exception) {
								setTransferState(transferStateEnd, request, true);
								sendErrorResponse(response, "500 Internal Server Error");
							}
						},
						error => {
						}));
					}
					else if (request.Uri == "/stopTransfer") {
						// Runs before the body is consumed: the session's writer is closed and its
						// file deleted, so any further chunks for that writer are discarded.
						deleteTempStorageFile(request);
						// The body content is not used; the reply is sent once it has been fully
						// read.
						requestBody.Connect(new BufferedConsumer(bufferedBody => {

							try {
								setTransferState(transferStateEnd, request);

								var responseText = string.Format(responseBody, "OK");
								var responseHead = new HttpResponseHead() {
									Status = "200 OK",
									Headers = new Dictionary<String, String> {
										{ "Content-Type", "text/html" },
										{ "Pragma", "no-cache"},
										{ "Cache-Control", "no-cache, pre-check=0, post-check=0"},
									    { "Content-Length", responseText.Length.ToString() },
									    { "Vary", "Accept-Encoding" },
											{ "charset", "UTF-8" }
								    }
								};

								response.OnResponse(responseHead, new BufferedProducer(responseText));
							}
							catch(Exception) {
							}
						},
						error => {
						}));

						return;
					}
					else {
						// An upload needs a session opened by /startTransfer, checked through the
						// counter table.
						if (!fileCounters.ContainsKey(sessionForRequest(request))) {
							sendErrorResponse(response, "409 Conflict");
							return;
						}

						// Counts this file first; an X-NoCount: true header undoes the increment
						// after the file is handled.
						fileCounterForRequest(request, 1);

						string requestedFile = "";
						string subdir = "";
						DateTime recordTime = DateTime.Now;

						// Header names match case-insensitively; file name and subfolder are
						// Base64 of UTF-8, the record time plain text.
						foreach (String k in request.Headers.Keys) {
							if (k.ToLower().Equals("x-photosync-targetsubfolders")) {
								try {
									string str = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers[k]));

									if (str != null) {
										// Client subfolders use '/' separators and are rebuilt
										// with the platform separator, so "Trips/Beach" becomes
										// "Trips\Beach" on Windows; an empty decoded string gives
										// an empty subdir.
										subdir = Path.Combine(str.Split(new char[] { '/' }));
									}
								}
								catch(Exception) {
								}
							}

							if (k.ToLower().Equals("x-photosync-filename")) {
								try {
									// A value that is not valid Base64 is taken literally as the
									// file name.
									requestedFile = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers[k]));
								}
								catch(Exception) {
									requestedFile = request.Headers[k];
								}
							}

							if (k.ToLower().Equals("x-recordtime")) {
								try {
									string str = request.Headers[k];
									CultureInfo provider = new CultureInfo("en-US");

									// Parsed with en-US number rules so a decimal point reads the
									// same under every system locale, e.g. "1500000000.25"; zero
									// or negative keeps the current time.
									timestamp = double.Parse(str, provider.NumberFormat);

									if (timestamp > 0) {
										recordTime = UnixTimestampToDateTime(timestamp);
									}
								}
								catch(Exception) {
								}
							}

						}

						// Fallback name is the last URI segment: "/upload/IMG_1.JPG" gives
						// "IMG_1.JPG".
						if (requestedFile.Length == 0)
							requestedFile = Path.GetFileName(request.Uri);

						// Percent-decoding comes before sanitizing, so an encoded separator as in
						// "a%2Fb.jpg" still ends up as "a_b.jpg".
						requestedFile = MakeValidFileName(Uri.UnescapeDataString(requestedFile));
						string saveTo = null;
						string saveFolder = null;

						// Flat mode or a client subfolder puts the file under target/subdir;
						// otherwise it goes under target/device/album. Path.Combine with an empty
						// subdir just drops that part.
						if (flatSave || subdir.Length > 0) {
							saveTo = Path.Combine(targetPathForRequest(request), subdir, requestedFile);
							saveFolder = Path.Combine(targetPathForRequest(request), subdir);
						}
						else {
							saveTo = Path.Combine(targetPathForRequest(request), deviceNameForRequest(request), folderNameForRequest(request), requestedFile);
							saveFolder = Path.Combine(targetPathForRequest(request), deviceNameForRequest(request), folderNameForRequest(request));
						}

						// The subfolder comes from the client and may contain ".." or be rooted,
						// and Path.Combine discards earlier parts when a later one is rooted, so
						// the result must stay under the target path before anything is created.
						if (!IsInsideFolder(targetPathForRequest(request), saveFolder)) {
							setTransferState(transferStateEnd, request, true);
							sendErrorResponse(response, "403 Forbidden");
							return;
						}

						if (!Directory.Exists(saveFolder)) {
							try {
								var dirInfo = new DirectoryInfo(saveFolder);
								CreateDirectory(dirInfo);
							}
							catch(Exception) {
								setTransferState(transferStateEnd, request, true);
								sendErrorResponse(response, "500 Internal Server Error");
								return;
							}
						}

						// Two candidate temp locations: a session-named file inside the
						// destination folder, and a fresh file from Path.GetTempFileName in the
						// system temp folder.
						string tempFilePath = Path.Combine(saveFolder, tempFileNameForRequest(request));
						string tempFileStorageName = Path.GetTempFileName();

						FileInfo di = new FileInfo(tempFilePath);
						string pathtofile = Path.GetPathRoot(di.FullName);

						FileInfo dx = new FileInfo(tempFileStorageName);
						string pathfiletostore = Path.GetPathRoot(dx.FullName);

						string fileToUse = tempFileStorageName;

						// The system temp file is used only when it shares the destination's
						// volume root, e.g. both under "C:\"; otherwise the body is written
						// directly into the destination folder so the final move stays on one
						// volume.
						if (!pathfiletostore.Equals(pathtofile)) {
							fileToUse = tempFilePath;
						}

						// Recorded so /stopTransfer can delete it; it holds whichever upload ran
						// last.
						tempstoragefilename = fileToUse;

						try {
							// Closes and deletes any writer still registered for this session;
							// when none exists the lookup throws and the catch ignores it.
							PhotoSyncRequestDelegate.BufferedFileWriter fw = bufferedFileWriterForRequest(sessionForRequest(request));
							if (fw != null) {
								fw.closeAndDelete ();
								fw = null;
							}
						}
						catch(Exception) {
						}

						try
						{
							// Clears a leftover session-named temp file from an earlier upload
							// into the same folder.
							if (File.Exists (tempFilePath)) File.Delete (tempFilePath);
						}
						catch(Exception) {
						}

						// Runs once the body has been fully written; tempFileName is the path the
						// writer was given.
						PhotoSyncRequestDelegate.BufferedFileWriter filewriter = new PhotoSyncRequestDelegate.BufferedFileWriter(fileToUse, tempFileName => {

							bool errorInWrite = false;
							try {
								// An existing file of equal size is treated as the same photo and
								// replaced; a different size sends the upload to a numbered name
								// instead.
								if (File.Exists(saveTo)) {
									var fileInfo = new FileInfo(saveTo);
									long filesize = fileInfo.Length;

									var filewriteinfo = new FileInfo(tempFileName);
									long wrotefilesize = filewriteinfo.Length;

									if (filesize == wrotefilesize) {
										File.Delete(saveTo);
									}
									else {
										string filepart = System.IO.Path.GetFileNameWithoutExtension(requestedFile);
										string fileext = System.IO.Path.GetExtension(requestedFile);
										Int64 fileiterate = 1;
										bool foundvalidname = false;

										// Tries name_1.ext, name_2.ext and so on, stopping at the
										// first free name or the first whose size equals the
										// upload, which is deleted and reused. If IMG.JPG is 100
										// bytes, the upload 200, IMG_1.JPG 150 and IMG_2.JPG
										// absent, the file becomes IMG_2.JPG.
										while(File.Exists(Path.Combine(saveFolder, filepart + "_" + fileiterate + fileext))  && !foundvalidname) {
											var savedfileinfo = new FileInfo(Path.Combine(saveFolder, filepart + "_" + fileiterate + fileext));
											long savedfilesize = savedfileinfo.Length;

											if (savedfilesize != wrotefilesize) {
												fileiterate++;
											}
											else {

												foundvalidname = true;
												File.Delete(Path.Combine(saveFolder, filepart + "_" + fileiterate + fileext));
											}


										}

										saveTo = Path.Combine(saveFolder, filepart + "_" + fileiterate + fileext);
									}
								}
							}
							catch(Exception) {
								errorInWrite = true;
							}

							// Any error while resolving the name discards the uploaded temp file.
							if (errorInWrite) {
								try {
									File.Delete(tempFileName);
								}
								catch(Exception) {
								}
							}
							else {
								bool moveFailed = false;

								try {
									FileInfo x = new FileInfo(tempFileName);

									// A missing or empty temp file, such as one whose writer could
									// not open it or that /stopTransfer deleted, is answered with
									// 500 and nothing is moved.
									if (File.Exists(tempFileName) && x.Length > 0)
									{
										File.Move (tempFileName, saveTo);
									}
									else
									{
										setTransferState(transferStateEnd, request, true);
										sendErrorResponse(response, "500 Internal Server Error");
										return;
									}
								}
								catch(Exception) {
									moveFailed = true;
								}

								// If Move threw, the file is copied and the temp file deleted
								// afterwards; a failed copy ends with 500.
								if (moveFailed)
								{
									try {
										File.Copy (tempFileName, saveTo);
									}
									catch(Exception) {
										setTransferState(transferStateEnd, request, true);
										sendErrorResponse(response, "500 Internal Server Error");
										return;
									}
									try
									{
										File.Delete (tempFileName);
									}
									catch (Exception) {
									}
								}

								// Unless permission handling is disabled in settings, the saved
								// file's explicit access rules are removed and inheritance is
								// switched on, so it ends up with the rules inherited from the
								// destination folder.
								if (!PhotoSyncService.PhotoSyncServiceSettings.PhotoSyncProperties.Instance.getBooleanValue(PhotoSyncService.PhotoSyncServiceSettings.PhotoSyncProperties.PROP_IGNORE_PERMISSION_SETTINGS, false)) {

									try {

										FileInfo ninfo = new FileInfo(saveTo);

										var permissions = ninfo.GetAccessControl();
										permissions.SetAccessRuleProtection(false, false);
										var entriestoremove = permissions.GetAccessRules(true, false, typeof(System.Security.Principal.NTAccount));
										foreach ( System.Security.AccessControl.FileSystemAccessRule inherited in entriestoremove) {
											permissions.RemoveAccessRule(inherited);
										}
										ninfo.SetAccessControl(permissions);
									}
									catch(Exception) {
									}
								}
							}

							// Second pass over the headers after saving: the record time becomes
							// the creation time and, if the setting asks for it, the last-write
							// time; X-NoCount: true decrements the session counter. A parse error
							// silently ends the pass.
							try {
								foreach (String k in request.Headers.Keys) {

									if (k.ToLower().Equals("x-recordtime")) {
										string str = request.Headers[k];
										CultureInfo provider = new CultureInfo("en-US");

										timestamp = double.Parse(str, provider.NumberFormat);

										if (timestamp > 0) {
											FileInfo finfo = new FileInfo(saveTo);
											DateTime tmpTime = UnixTimestampToDateTime(timestamp);

											finfo.CreationTime = tmpTime;

											// Otherwise the last-write time is the moment of
											// saving.
											if (PhotoSyncService.PhotoSyncServiceSettings.PhotoSyncProperties.Instance.getUseRecordingDate()) {
												finfo.LastWriteTime = tmpTime;
											}
											else {
												finfo.LastWriteTime = System.DateTime.Now;
											}
											finfo.LastAccessTime = System.DateTime.Now;
										}
									}
									else if (k.ToLower().Equals("x-nocount") ) {
										string nocount = request.Headers[k];
										if (nocount.ToLower().Equals("true")) {
											fileCounterForRequest(request, -1);
										}
									}
								}
							}
							catch(Exception) {
							}

							// saveTo may have been switched to a numbered name above, so
							// lastSavedFile holds the name actually used.
							lastSavedFile = saveTo;
							var responseText = string.Format(responseBody, "OK");
							var responseHead = new HttpResponseHead() {
								Status = "200 OK",
								Headers = new Dictionary<String, String> {
									{ "Content-Type", "text/html" },
									{ "Pragma", "no-cache"},
									{ "Cache-Control", "no-cache, pre-check=0, post-check=0"},
									{ "Content-Length", responseText.Length.ToString() },
									{ "Vary", "Accept-Encoding" },
									{ "charset", "UTF-8" }
								}
							};

							response.OnResponse(responseHead, new BufferedProducer(responseText));
						},
							error => {
							});

						// Registered before Connect so /stopTransfer or the next upload in this
						// session can find and close this writer.
						addBufferedFileWriterForRequest(filewriter, sessionForRequest(request));
						// Streams the body into the temp file; the callback above runs from the
						// writer's OnEnd.
						requestBody.Connect(filewriter);
					}
				}
			}
		}
	}
}
