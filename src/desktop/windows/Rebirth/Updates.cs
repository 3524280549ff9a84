/*
 * Finds and installs newer client versions. Check fetches a small JSON release description,
 * validates it, and compares it with the installed version.txt. If the release is newer, Check
 * downloads the archive into a pending name under DataRoot\versions and verifies its length and
 * SHA-256. It then extracts the archive, confirms the required client files and version, marks the
 * folder with ".complete" and renames it to the version number. Installed later picks the
 * highest-versioned marked folder that beats the base client, so that marker and folder naming are
 * the contract between the two methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

static class Updates {
	internal const string Manifest = "https://launcher-updates.example/downloads/desktop/stable.json";
	/// <summary>
	/// Per-user local data folder; its "versions" subfolder holds both pending and finished
	/// updates.
	/// </summary>
	internal static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rebirth");

	/// <summary>
	/// Produces lowercase hex with no dashes, the same form Validate demands of sha256, so Check
	/// can compare with plain string equality.
	/// </summary>
	internal static string Digest(string file) {
		using (FileStream stream = File.OpenRead(file))
		using (SHA256 crypto = SHA256.Create()) {
			return BitConverter.ToString(crypto.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
		}
	}

	/// <summary>
	/// Throws InvalidDataException if any field fails. The version must round-trip exactly: "1.2.0"
	/// passes, but "1.02.0" fails because ToString gives "1.2.0".
	/// </summary>
	internal static void Validate(Release release) {
		if (release == null
			|| !Version.TryParse(release.version, out Version version)
			|| version.ToString() != release.version
			|| !Version.TryParse(release.minimumLauncher, out Version minimum)
			|| !Uri.TryCreate(release.url, UriKind.Absolute, out Uri location)
			|| location.Scheme != "https"
			|| location.Host != "launcher-updates.example"
			|| !location.IsDefaultPort
			|| !string.IsNullOrEmpty(location.UserInfo)
			|| !string.IsNullOrEmpty(location.Query)
			|| !string.IsNullOrEmpty(location.Fragment)
			|| !location.AbsolutePath.StartsWith("/downloads/desktop/", StringComparison.Ordinal)
			|| !location.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)
			|| !Regex.IsMatch(release.sha256 ?? "", "^[0-9a-f]{64}$")
			|| release.size < 1 || release.size > 1073741824L) {
			throw new InvalidDataException("The update information could not be verified.");
		}
		// Checked separately so an otherwise valid release that needs a newer launcher assembly
		// gets its own message.
		if (minimum > Assembly.GetExecutingAssembly().GetName().Version) throw new InvalidDataException("This update requires a newer launcher.");
	}

	internal static void Extract(string archive, string destination) {
		// Exactly one trailing separator is kept, so the prefix test below cannot accept a sibling
		// such as "dest2" for "dest".
		string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		Directory.CreateDirectory(root);
		// Case-insensitive, so two entries differing only in case resolve to one Windows file and
		// are rejected as duplicates.
		HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		long total = 0;
		using (ZipArchive zip = ZipFile.OpenRead(archive)) {
			if (zip.Entries.Count > 10000) throw new InvalidDataException("Update contains too many files.");
			foreach (ZipArchiveEntry entry in zip.Entries) {
				// Leading "./" segments are stripped, and entries that become empty are skipped.
				string relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
				while (relative.StartsWith("." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) relative = relative.Substring(2);
				if (relative.Length == 0) continue;
				// Rejects rooted paths, any colon, and any ".." segment before any path resolution
				// happens.
				if (Path.IsPathRooted(relative) || relative.Contains(":") || Array.IndexOf(relative.Split(Path.DirectorySeparatorChar), "..") >= 0)
					throw new InvalidDataException("Unsafe update path.");
				string output = Path.GetFullPath(Path.Combine(root, relative));
				// Second guard after full-path resolution. Any duplicate target path also throws
				// here.
				if (!output.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !seen.Add(output)) throw new InvalidDataException("Invalid update path.");
				// Limits use each entry's declared uncompressed length. Files already written stay
				// behind, and Check's finally deletes the whole stage.
				total += entry.Length;
				if (total > 2147483648L || entry.Length > 1073741824L) throw new InvalidDataException("Update is too large.");
				// Entries whose name ends in a slash have an empty Name and become directories.
				if (entry.Name.Length == 0) Directory.CreateDirectory(output);
				else {
					Directory.CreateDirectory(Path.GetDirectoryName(output));
					// CreateNew turns any pre-existing file into an error instead of overwriting
					// it.
					using (Stream input = entry.Open()) using (FileStream decoded = new FileStream(output, FileMode.CreateNew)) input.CopyTo(decoded);
				}
			}
		}
		RequireClient(destination);
	}

	internal static void RequireClient(string directory) {
		foreach (string path in new[] { "Start-Rebirth.ps1", "node/node.exe", "runtime-sso/bin/java.exe", "launcher/launcher.mjs", "lib/proxy-1.0.5.jar" })
			if (!File.Exists(Path.Combine(directory, path))) throw new InvalidDataException("The client installation is incomplete.");
	}

	/// <summary>
	/// Throws if the base client is incomplete or lacks version.txt. Otherwise it keeps a running
	/// maximum, so with a 1.0 base and marked folders 1.1 and 1.3 it returns 1.3 in any enumeration
	/// order. Pending folders fail TryParse and are ignored.
	/// </summary>
	internal static string Installed(string installRoot) {
		string installed = Path.Combine(installRoot, "client");
		RequireClient(installed);
		Version current = Version.Parse(File.ReadAllText(Path.Combine(installed, "version.txt")).Trim());
		string versions = Path.Combine(DataRoot, "versions");
		if (Directory.Exists(versions)) foreach (string directory in Directory.GetDirectories(versions)) {
			if (Version.TryParse(Path.GetFileName(directory), out Version found) && found > current && File.Exists(Path.Combine(directory, ".complete"))) {
				// A marked folder missing required files is skipped silently.
				try { RequireClient(directory); installed = directory; current = found; } catch (InvalidDataException) { }
			}
		}
		return installed;
	}

	/// <summary>
	/// Returns the given folder unchanged when nothing newer exists, otherwise the new version
	/// folder. Failures propagate after cleanup.
	/// </summary>
	internal static async Task<string> Check(string installed, Action<string, int> progress, CancellationToken cancel) {
		string archive = null; string stage = null;
		try {
			Release release;
			// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode.
			using (HttpClient web = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })) {
				web.Timeout = TimeSpan.FromSeconds(5);
				using (HttpResponseMessage response = await web.GetAsync(Manifest, cancel)) {
					response.EnsureSuccessStatusCode();
					string json = await response.Content.ReadAsStringAsync();
					if (json.Length > 8192) throw new InvalidDataException("Invalid update response.");
					release = new JavaScriptSerializer().Deserialize<Release>(json);
				}
			}
			Validate(release);
			Version current = Version.Parse(File.ReadAllText(Path.Combine(installed, "version.txt")).Trim());
			// An equal or older release leaves the current install in use.
			if (Version.Parse(release.version) <= current) return installed;
			string versions = Path.Combine(DataRoot, "versions");
			Directory.CreateDirectory(versions);
			// The random name avoids collisions and never parses as a version, so Installed
			// ignores it.
			stage = Path.Combine(versions, "pending-" + Guid.NewGuid().ToString("N"));
			archive = stage + ".zip";
			using (HttpClient downloader = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })) {
				downloader.Timeout = TimeSpan.FromMinutes(10);
				using (HttpResponseMessage response = await downloader.GetAsync(release.url, HttpCompletionOption.ResponseHeadersRead, cancel)) {
					response.EnsureSuccessStatusCode();
					using (Stream input = await response.Content.ReadAsStreamAsync())
					using (FileStream output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
						byte[] buffer = new byte[65536];
						long sent = 0; int read;
						while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0) {
							sent += read;
							// Aborts as soon as the stream exceeds the announced size.
							if (sent > release.size) throw new InvalidDataException("Update size did not match.");
							await output.WriteAsync(buffer, 0, read, cancel);
							// For example, 32768 bytes of 65536 reports 50.
							progress("Updating Rebirth...", (int)(sent * 100 / release.size));
						}
						if (sent != release.size) throw new InvalidDataException("The update download was incomplete.");
					}
				}
			}
			progress("Checking your update...", 100);
			// Hashing and extraction run on the thread pool and happen only after the download is
			// fully written and closed.
			await Task.Run(delegate {
				if (Digest(archive) != release.sha256) throw new InvalidDataException("Update checksum did not match.");
				Extract(archive, stage);
			}, cancel);
			if (File.ReadAllText(Path.Combine(stage, "version.txt")).Trim() != release.version)
				throw new InvalidDataException("Update version did not match.");
			// Written last. Installed only tests that the marker exists.
			File.WriteAllText(Path.Combine(stage, ".complete"), release.sha256);
			string destination = Path.Combine(versions, release.version);
			if (Directory.Exists(destination)) throw new IOException("Update version already exists.");
			// After the move the stage path no longer exists, so the finally block leaves the
			// result intact.
			Directory.Move(stage, destination);
			return destination;
		} finally {
			// Runs on success and on failure. When an early failure leaves archive or stage null,
			// Exists returns false.
			if (File.Exists(archive)) File.Delete(archive);
			if (Directory.Exists(stage)) Directory.Delete(stage, true);
		}
	}
}
