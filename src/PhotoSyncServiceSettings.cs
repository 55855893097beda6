/*
 * Loads the service's JSON settings from settings.json in the application's base folder and
 * answers lookups on them. The file is read once, when Instance is first touched: the whole object
 * is kept as a JObject for keyed lookups, and its ReceiveFolders array is turned into a
 * ReceiveFolders list that callers get by reference and may change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PhotoSyncService.PhotoSyncServiceSettings {
	public class ReceiveFolder {
		public string uuid;
		public bool active;
		public string path;
		public string title;
	}

	public class ReceiveFolders : List<ReceiveFolder> {
		/// <summary>
		/// Returns the first folder marked active, or null when none is, so callers that read its
		/// path throw on a settings file without an active folder.
		/// </summary>
		public ReceiveFolder getActiveFolder() {
			return this.FirstOrDefault(folder => folder.active);
		}

		public ReceiveFolder folderForUuid(string uuid) {
			return this.FirstOrDefault(folder => folder.uuid == uuid);
		}
	}

	public class PhotoSyncProperties {
		public const string PROP_IGNORE_PERMISSION_SETTINGS = "IgnorePermissionSettings";
		public const string PROP_USE_RECORDING_DATE = "UseRecordingDate";

		/// <summary>
		/// Built by the static initializer, so a missing or unparsable settings.json surfaces as a
		/// TypeInitializationException on first use of the class.
		/// </summary>
		public static readonly PhotoSyncProperties Instance = new PhotoSyncProperties(Path.Combine(AppContext.BaseDirectory, "settings.json"));

		private JObject values;
		private ReceiveFolders folders;

		private PhotoSyncProperties(string settingsFile) {
			values = JObject.Parse(File.ReadAllText(settingsFile));
			folders = values["ReceiveFolders"].ToObject<ReceiveFolders>();
		}

		public ReceiveFolders receiveFolders() {
			return folders;
		}

		public string machineName() {
			string name = (string)values["MachineName"];
			// Falls back to the computer's own name when MachineName is absent, null or empty.
			return string.IsNullOrEmpty(name) ? Environment.MachineName : name;
		}

		public bool getBooleanValue(string key, bool defaultValue) {
			JToken value = values[key];
			// A key absent from the file gives defaultValue, so getUseRecordingDate answers true
			// unless UseRecordingDate is written out.
			return value == null ? defaultValue : (bool)value;
		}

		public bool getUseRecordingDate() {
			return getBooleanValue(PROP_USE_RECORDING_DATE, true);
		}
	}
}
