/*
 * Keeps two JSON strings, the tray configuration and the tray pins, in one encrypted file inside a
 * caller-given folder and serves them through static properties. Initialize must run first, and
 * the getters and setters throw until it has finished. It loads and decrypts the file, and any
 * failure there falls back to an empty record. Unless the record says the import already happened,
 * it copies the plaintext files into empty fields, saves, and moves those files into an archive
 * subfolder. Every setter goes through Touch, which changes the in-memory record and rewrites the
 * whole encrypted file under the shared lock.
 */
using Newtonsoft.Json;

namespace lanneren.Engine.Management;

/// <summary>
/// Encrypted storage of the taskbar tray configuration and tray pins.
/// Legacy plaintext files are imported once and then moved to an archive folder.
/// </summary>
public static partial class TrayDataVault
{
	public static string VaultFileName = "tray-data.vault";
	private const int SchemaVersion = 1;
	private static string? LegacyArchiveFolder = "legacy-archive";
	private static readonly object Sync = new();

	/// <summary>
	/// Serialized whole into the vault. Version is stamped on every save, and once saved as true,
	/// MigratedFromLegacy stops the legacy import from running again.
	/// </summary>
	private sealed class TrayDataBlob
	{
		public int Version { get; set; }
		public string TrayConfigJson { get; set; } = string.Empty;
		public string CockpitTrayPinsJson { get; set; } = string.Empty;
		public bool MigratedFromLegacy { get; set; }
	}

	private static bool _initialized;
	private static TrayDataBlob? _blob;
	private static string? _trayFolder;
	private static string? _vaultPath;

	public static bool IsInitialized => _initialized;

	public static void Initialize(string trayFolder)
	{
		if (string.IsNullOrWhiteSpace(trayFolder))
			throw new ArgumentException("A tray data folder is required.", nameof(trayFolder));
		lock (Sync)
		{
			_trayFolder = trayFolder;
			_vaultPath = Path.Combine(trayFolder, VaultFileName);
			Directory.CreateDirectory(trayFolder);
			LoadInternal();
			// A missing or unreadable vault yields a fresh record with the flag false, so
			// migration runs in that case too.
			if (_blob != null && !_blob.MigratedFromLegacy) MigrateFromLegacyInternal();
			_initialized = true;
		}
	}

	private static void EnsureInitialized()
	{
		if (!_initialized)
			throw new InvalidOperationException("TrayDataVault has not been initialized.");
	}

	private static void LoadInternal()
	{
		// With no vault file yet, start from an empty record instead of failing.
		if (_vaultPath == null || !File.Exists(_vaultPath)) { _blob = new TrayDataBlob(); return; }
		try
		{
			string enc = File.ReadAllText(_vaultPath);
			string json = Encryption.Decrypt(enc);
			var loaded = JsonConvert.DeserializeObject<TrayDataBlob>(json);
			_blob = loaded ?? new TrayDataBlob();
		}
		catch (Exception ex)
		{
			Console.WriteLine("[TrayDataVault] Load failed, using defaults: " + ex.Message);
			_blob = new TrayDataBlob();
		}
	}

	private static void SaveInternal()
	{
		if (_vaultPath == null || _blob == null) return;
		// Each save rewrites the full record, not just the field that changed.
		_blob.Version = SchemaVersion;
		string json = JsonConvert.SerializeObject(_blob);
		string enc = Encryption.Encrypt(json);
		File.WriteAllText(_vaultPath, enc);
	}

	public static string TrayConfigJson
	{
		get { EnsureInitialized(); lock (Sync) { return _blob?.TrayConfigJson ?? string.Empty; } }
		set { Touch(blob => blob.TrayConfigJson = value ?? string.Empty); }
	}

	public static string CockpitTrayPinsJson
	{
		get { EnsureInitialized(); lock (Sync) { return _blob?.CockpitTrayPinsJson ?? string.Empty; } }
		set { Touch(blob => blob.CockpitTrayPinsJson = value ?? string.Empty); }
	}

	private static void MigrateFromLegacyInternal()
	{
		if (_trayFolder == null || _blob == null) return;
		try
		{
			string trayConfigPath = Path.Combine(_trayFolder, "tray-config.json");
			if (File.Exists(trayConfigPath))
			{
				string content = File.ReadAllText(trayConfigPath);
				// Legacy content fills a field only when that field is empty or whitespace, so
				// values already in the vault take precedence.
				if (string.IsNullOrWhiteSpace(_blob.TrayConfigJson)) _blob.TrayConfigJson = content;
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("[TrayDataVault] Tray config migration failed: " + ex.Message);
		}
		try
		{
			string trayPinsPath = Path.Combine(_trayFolder, "tray-pins.json");
			if (File.Exists(trayPinsPath))
			{
				string content = File.ReadAllText(trayPinsPath);
				if (string.IsNullOrWhiteSpace(_blob.CockpitTrayPinsJson)) _blob.CockpitTrayPinsJson = content;
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("[TrayDataVault] Tray pins migration failed: " + ex.Message);
		}
		// The flag is set and saved even if a read above failed, so a failed legacy file is not
		// retried on later starts.
		_blob.MigratedFromLegacy = true;
		SaveInternal();
		ArchiveLegacyFiles();
	}

	private static void ArchiveLegacyFiles()
	{
		if (_trayFolder == null) return;
		string archiveFolder = Path.Combine(_trayFolder, LegacyArchiveFolder ?? string.Empty);
		Directory.CreateDirectory(archiveFolder);
		foreach (string name in new[] { "tray-config.json", "tray-pins.json" })
		{
			try
			{
				string source = Path.Combine(_trayFolder, name);
				if (!File.Exists(source)) continue;
				string target = Path.Combine(archiveFolder, name);
				// An earlier archived copy with the same name is replaced by the newer file.
				if (File.Exists(target)) File.Delete(target);
				File.Move(source, target);
			}
			catch (Exception ex)
			{
				Console.WriteLine("[TrayDataVault] Archiving " + name + " failed: " + ex.Message);
			}
		}
	}

	private static void Touch(Action<TrayDataBlob> mutator)
	{
		EnsureInitialized();
		// Mutation and save share one lock, so concurrent setters cannot interleave one change
		// with another's file write.
		lock (Sync)
		{
			if (_blob == null) return;
			mutator(_blob);
			SaveInternal();
		}
	}
}
