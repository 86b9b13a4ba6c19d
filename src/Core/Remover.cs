/*
 * Removes the items the scan found: files and folders go to the Recycle Bin, and registry keys are
 * exported with reg.exe and then deleted. Perform handles what the current process can and gathers
 * the rest into a RemovalRequest; RunElevated writes that request to JSON, hashes it and starts
 * this executable again with "runas", and the elevated copy runs PerformRequest and writes a
 * RemovalResult back to JSON. RemovalResult is the shared tally across both processes, and
 * Registries turns "HKLM", "HKLM32" and "HKCU" key strings into hives and views. Revogacao checks,
 * at most once a day, whether the current license was revoked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace PCLimpo.Core
{
    [DataContract]
	public class RemovalResult
	{
		[DataMember]
		public List<string> Removed = new List<string>();

		[DataMember]
		public List<string> Failed = new List<string>();

		[DataMember]
		public List<string> FailedReasons = new List<string>();

		[DataMember]
		public long Bytes;

		[DataMember]
		public bool AdminCancelled;

		[DataMember]
		public string BackupDir;

		/// <summary>
		/// Failed and FailedReasons are appended together, so index i in one always matches index i
		/// in the other; FailureLines and Perform depend on this pairing.
		/// </summary>
		public void Fail(string path, string reason)
		{
			Failed.Add(path);
			FailedReasons.Add(reason);
		}

		public IEnumerable<string> FailureLines(int max)
		{
			return Failed.Take(max).Select((p, i) => "• " + Path.GetFileName(p.TrimEnd('\\')) + " — " + Localization.T(FailedReasons[i]));
		}
	}

	public static class Remover
	{
		/// <summary>
		/// Each root ends in a backslash, so a sibling such as "Program FilesX" does not match
		/// "Program Files".
		/// </summary>
		private static readonly string[] ElevatedRoots = new[]
		{
			Protection.ProgramFiles + "\\",
			Protection.ProgramFilesX86 + "\\",
			Protection.ProgramData + "\\",
			Path.Combine(Protection.Windows, "Temp") + "\\",
			Path.Combine(Protection.Windows, "Prefetch") + "\\"
		};

		public static string NewBackupDir()
		{
			// One folder per second, named by local time, under LocalAppData\PCLimpo\Backups,
			// which is the only parent PerformRequest accepts.
			return Path.Combine(Protection.LocalAppData, "PCLimpo", "Backups", DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
		}

		public static bool NeedsAdmin(FoundItem item)
		{
			// Any key whose text starts with HKLM needs elevation, HKLM32 included. Files under
			// the user profile never do; anywhere else it depends on whether the parent folder can
			// be written.
			if (item.Kind == ItemKind.Registry)
			{
				return item.Path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase);
			}
			string path = item.Path;
			if (path.StartsWith(Protection.UserProfile + "\\", StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			return !CanWrite(Path.GetDirectoryName(path.TrimEnd('\\')));
		}

		private static bool CanWrite(string dir)
		{
			if (SystemInfo.IsAdmin)
			{
				return true;
			}
			try
			{
				// The test file is created with DeleteOnClose, so it is gone as soon as the using
				// block ends.
				using (File.Create(Path.Combine(dir, ".pclimpo-" + Guid.NewGuid().ToString("N")), 1, FileOptions.DeleteOnClose))
				{
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static RemovalResult Perform(IEnumerable<FoundItem> items, Func<RemovalRequest, RemovalResult> elevate)
		{
			RemovalResult res = new RemovalResult
			{
				BackupDir = NewBackupDir()
			};
			RemovalRequest req = new RemovalRequest
			{
				BackupDir = res.BackupDir
			};
			// Remembers the scanned size of each plain file, because the elevated side reports
			// zero bytes for them (see the final sum).
			Dictionary<string, long> sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
			foreach (FoundItem item in items)
			{
				// A registry key may hold an asterisk in its name (HKCU\...\*\shellex); only files are patterns.
				if (item.Kind != ItemKind.Registry && item.Path.Contains("*"))
				{
					// Without admin, a pattern is passed on unexpanded, and the elevated process
					// expands it itself.
					if (!SystemInfo.IsAdmin)
					{
						req.Files.Add(item.Path);
						continue;
					}
					foreach (string child in CacheCleaner.ExpandPending(item.Path))
					{
						RecycleFile(child, res, SizeOf(child));
					}
				}
				else if (item.Kind == ItemKind.Registry)
				{
					if (NeedsAdmin(item) && !SystemInfo.IsAdmin)
					{
						req.Registry.Add(item.Path);
					}
					else
					{
						RemoveRegistry(item.Path, res, null);
					}
				}
				else
				{
					sizes[item.Path] = item.Size.GetValueOrDefault();
					if (NeedsAdmin(item) && !SystemInfo.IsAdmin)
					{
						req.Files.Add(item.Path);
					}
					else if (!RecycleFile(item.Path, res, item.Size.GetValueOrDefault()))
					{
						req.Files.Add(item.Path);
					}
				}
			}
			// Drops queued paths that have already vanished or already failed here; patterns are
			// kept because they cannot be checked for existence.
			req.Files = req.Files.Where(p => (p.Contains("*") || Exists(p)) && !res.Failed.Contains(p)).ToList();
			if (req.Files.Count + req.Registry.Count <= 0)
			{
				return res;
			}
			RemovalResult worker = elevate?.Invoke(req);
			// A null result means the UAC prompt was refused or no result file could be read, so
			// every queued item is marked as failed.
			if (worker == null)
			{
				res.AdminCancelled = true;
				foreach (string path in req.Files.Concat(req.Registry))
				{
					res.Fail(path, "Administrador não autorizado");
				}
				return res;
			}
			res.Removed.AddRange(worker.Removed);
			for (int i = 0; i < worker.Failed.Count; i++)
			{
				res.Fail(worker.Failed[i], worker.FailedReasons[i]);
			}
			// Example: the worker recycles "a" (scanned at 300 bytes) and a pattern child it
			// measured at 50, giving worker.Bytes = 50 and a total of 50 + 300.
			res.Bytes += worker.Bytes + worker.Removed.Sum(p => sizes.TryGetValue(p, out var v) ? v : 0L);
			return res;
		}

		public static string Sha256File(string file)
		{
			using (SHA256 sha = SHA256.Create())
			{
				using (FileStream fs = File.OpenRead(file))
				{
					return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
				}
			}
		}

		private static bool InElevatedRoots(string path)
		{
			string full;
			try
			{
				// GetFullPath resolves ".." segments first, so the prefix test below sees the
				// final location.
				full = Path.GetFullPath(path);
			}
			catch
			{
				return false;
			}
			string cp = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + "\\";
			return ElevatedRoots.Any(r => full.StartsWith(r, StringComparison.OrdinalIgnoreCase))
				|| full.StartsWith(cp, StringComparison.OrdinalIgnoreCase);
		}

		public static RemovalResult PerformRequest(RemovalRequest req, string requestFile, string expectedHash)
		{
			RemovalResult res = new RemovalResult
			{
				BackupDir = req?.BackupDir
			};
			// The hash passed on the command line must match the request file now on disk;
			// otherwise nothing is touched and a single failure is recorded.
			if (req == null || string.IsNullOrEmpty(expectedHash) || !string.Equals(Sha256File(requestFile), expectedHash, StringComparison.OrdinalIgnoreCase))
			{
				res.Fail(requestFile ?? "", "Pedido alterado ou inválido: nada foi removido");
				return res;
			}
			string backup = Path.Combine(Protection.LocalAppData, "PCLimpo", "Backups");
			// A backup folder outside LocalAppData\PCLimpo\Backups is replaced with a fresh one
			// rather than used.
			if (string.IsNullOrEmpty(req.BackupDir) || !Path.GetFullPath(req.BackupDir).StartsWith(backup, StringComparison.OrdinalIgnoreCase))
			{
				req.BackupDir = NewBackupDir();
			}
			// Caps of 500 keys and 2000 paths limit how much a single request can do. Only HKLM
			// keys are handled here; HKCU belongs to the user who asked.
			foreach (string key in req.Registry.Take(500))
			{
				if (key.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase))
				{
					RemoveRegistry(key, res, req.BackupDir);
				}
				else
				{
					res.Fail(key, "Fora da área de administrador");
				}
			}
			foreach (string p in req.Files.Take(2000))
			{
				if (p.Contains("*"))
				{
					foreach (string child in CacheCleaner.ExpandPending(p))
					{
						if (InElevatedRoots(child))
						{
							RecycleFile(child, res, SizeOf(child));
						}
						else
						{
							res.Fail(child, "Fora da área de administrador");
						}
					}
				}
				else if (InElevatedRoots(p))
				{
					// Size zero here; the calling process adds the size it already knew.
					RecycleFile(p, res, 0L);
				}
				else
				{
					res.Fail(p, "Fora da área de administrador");
				}
			}
			return res;
		}

		private static bool Exists(string p)
		{
			return File.Exists(p) || Directory.Exists(p);
		}

		/// <summary>
		/// Returns true when the item is settled, whether removed, refused or failed, and false
		/// only when it still exists and the process is not admin, meaning "try again elevated". A
		/// path that no longer exists counts as settled with nothing recorded.
		/// </summary>
		private static bool RecycleFile(string path, RemovalResult result, long size)
		{
			var (ok, why) = Protection.CanRemove(path);
			if (!ok)
			{
				result.Fail(path, why);
				return true;
			}
			if (!Exists(path))
			{
				return true;
			}
			try
			{
				// Only fixed drives are accepted, since the Recycle Bin is used; if the drive type
				// cannot be read, the operation goes ahead.
				DriveInfo di = new DriveInfo(Path.GetPathRoot(path));
				if (di.DriveType != DriveType.Fixed)
				{
					result.Fail(path, "Unidade sem Lixeira");
					return true;
				}
			}
			catch
			{
			}
			Native.SHFILEOPSTRUCT op = new Native.SHFILEOPSTRUCT
			{
				wFunc = 3u,
				pFrom = path.TrimEnd('\\') + "\0\0",
				fFlags = 17492
			};
			// Success also requires the path to be gone afterwards, because the shell call can
			// report zero while leaving the item in place.
			if (Native.SHFileOperation(ref op) == 0 && !op.fAnyOperationsAborted && !Exists(path))
			{
				result.Removed.Add(path);
				result.Bytes += size;
				return true;
			}
			if (Exists(path) && !SystemInfo.IsAdmin)
			{
				return false;
			}
			result.Fail(path, Exists(path) ? "Em uso ou sem permissão" : "Removido parcialmente");
			return true;
		}

		public static string BackupFileName(string key)
		{
			// Example: "HKCU\Software\X" becomes "HKCU_Software_X.reg", since the backslash is an
			// invalid file name character.
			return new string(key.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".reg";
		}

		private static void RemoveRegistry(string key, RemovalResult result, string backupDir = null)
		{
			var (ok, why) = Protection.CanRemoveRegistry(key);
			if (!ok)
			{
				result.Fail(key, why);
				return;
			}
			// Also rejects quotes, because the key is placed inside quotes on the reg.exe command
			// line.
			if (!Registries.Split(key, out var hive, out var sub, out var view) || key.IndexOf('"') >= 0)
			{
				result.Fail(key, "Chave inválida");
				return;
			}
			try
			{
				using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive == Registry.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view))
				{
					using (RegistryKey test = baseKey.OpenSubKey(sub))
					{
						if (test == null)
						{
							// A key that is already missing is neither counted as removed nor as
							// failed.
							return;
						}
					}
					// The elevated path passes the folder from the request; otherwise the result's
					// own backup folder is used.
					string dir = backupDir ?? result.BackupDir;
					Directory.CreateDirectory(dir);
					string backup = Path.Combine(dir, BackupFileName(key));
					// /reg:32 or /reg:64 exports from the same view that Split picked, so the
					// backup matches the key being deleted.
					ProcessStartInfo psi = new ProcessStartInfo("reg.exe", "export \"" + Registries.RegExePath(key).TrimEnd('\\') + "\" \"" + backup + "\" /y /reg:" + ((view == RegistryView.Registry32) ? "32" : "64"))
					{
						CreateNoWindow = true,
						UseShellExecute = false
					};
					bool exported;
					using (Process p = Process.Start(psi))
					{
						// Waits at most 20 seconds. If the export is not done by then, or reg.exe
						// reports a failure, the removal fails instead of deleting without a backup.
						exported = p.WaitForExit(20000) && p.ExitCode == 0;
					}
					// The key is deleted only after its export finished and its file exists.
					if (!exported || !File.Exists(backup))
					{
						result.Fail(key, "Não foi possível fazer o backup; nada foi apagado");
						return;
					}
					baseKey.DeleteSubKeyTree(sub, throwOnMissingSubKey: false);
					result.Removed.Add(key);
				}
			}
			catch (UnauthorizedAccessException)
			{
				result.Fail(key, "Sem permissão");
			}
			catch (Exception ex)
			{
				result.Fail(key, ex.Message);
			}
		}

		public static void WriteJson<T>(string file, T obj)
		{
			using (FileStream fs = File.Create(file))
			{
				new DataContractJsonSerializer(typeof(T)).WriteObject(fs, obj);
			}
		}

		public static T ReadJson<T>(string file) where T : class
		{
			try
			{
				using (FileStream fs = File.OpenRead(file))
				{
					// Returns null on any read or parse error, which callers treat like a missing
					// result.
					return new DataContractJsonSerializer(typeof(T)).ReadObject(fs) as T;
				}
			}
			catch
			{
				return null;
			}
		}

		public static RemovalResult RunElevated(RemovalRequest req)
		{
			// A new folder with a random name for each request keeps concurrent runs apart;
			// finally deletes it, including both JSON files.
			string tmp = Path.Combine(Path.GetTempPath(), "PCLimpo-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(tmp);
			string rf = Path.Combine(tmp, "pedido.json");
			string of = Path.Combine(tmp, "resultado.json");
			WriteJson(rf, req);
			try
			{
				// The hash is taken after the file is written and travels as an argument, so
				// PerformRequest can detect any change to the file in between.
				string hash = Sha256File(rf);
				ProcessStartInfo psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, $"--elevated-remove \"{rf}\" \"{of}\" {hash}")
				{
					UseShellExecute = true,
					Verb = "runas",
					WindowStyle = ProcessWindowStyle.Hidden
				};
				using (Process p = Process.Start(psi))
				{
					p.WaitForExit();
				}
				return ReadJson<RemovalResult>(of);
			}
			catch (Win32Exception)
			{
				// Raised when the user declines the elevation prompt; null tells Perform the
				// request was cancelled.
				return null;
			}
			finally
			{
				try
				{
					Directory.Delete(tmp, true);
				}
				catch
				{
				}
			}
		}

		public static long SizeOf(string path)
		{
			try
			{
				if (path.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith("HKLM", StringComparison.OrdinalIgnoreCase))
				{
					// Registry paths are measured through RegistryPeek with no preview lines, so
					// only its byte estimate is used.
					return RegistryPeek.Of(path, 0).Bytes;
				}
				if (path.Contains("*"))
				{
					return CacheCleaner.ExpandPending(path).Sum(p => SizeOf(p));
				}
				if (File.Exists(path))
				{
					return new FileInfo(path).Length;
				}
				if (!Directory.Exists(path))
				{
					return 0L;
				}
				long total = 0L;
				// An explicit stack instead of recursion; reparse points are skipped so links are
				// not followed, and unreadable folders are passed over instead of ending the
				// count.
				Stack<DirectoryInfo> stack = new Stack<DirectoryInfo>();
				stack.Push(new DirectoryInfo(path));
				while (stack.Count > 0)
				{
					DirectoryInfo dir = stack.Pop();
					FileSystemInfo[] entries;
					try
					{
						entries = dir.GetFileSystemInfos();
					}
					catch
					{
						continue;
					}
					foreach (FileSystemInfo entry in entries)
					{
						if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
						{
							continue;
						}
						if (entry is FileInfo f)
						{
							total += f.Length;
						}
						else if (entry is DirectoryInfo d)
						{
							stack.Push(d);
						}
					}
				}
				return total;
			}
			catch
			{
				return 0L;
			}
		}
	}

	public static class Registries
	{
		/// <summary>
		/// Example: "HKLM32\SOFTWARE\X" gives LocalMachine, sub "SOFTWARE\X" and the 32-bit view.
		/// It fails when there is no backslash, the head is not HKLM, HKLM32 or HKCU, or nothing
		/// follows the backslash, as in "HKCU\".
		/// </summary>
		public static bool Split(string key, out RegistryKey root, out string sub, out RegistryView view)
		{
			root = null;
			sub = null;
			view = RegistryView.Registry64;
			int i = key.IndexOf('\\');
			if (i < 0)
			{
				return false;
			}
			string head = key.Substring(0, i).ToUpperInvariant();
			sub = key.Substring(i + 1);
			// On a 32-bit Windows the default view is used, unless HKLM32 asks for the 32-bit one.
			if (!Environment.Is64BitOperatingSystem)
			{
				view = RegistryView.Default;
			}
			if (head == "HKLM")
			{
				root = Registry.LocalMachine;
			}
			else if (head == "HKLM32")
			{
				root = Registry.LocalMachine;
				view = RegistryView.Registry32;
			}
			else
			{
				if (head != "HKCU")
				{
					return false;
				}
				root = Registry.CurrentUser;
			}
			return !string.IsNullOrEmpty(sub);
		}

		public static string RegExePath(string key)
		{
			int i = key.IndexOf('\\');
			// Expects a key with a backslash, as Split does. Any head starting with HKLM, HKLM32
			// included, becomes HKLM, and every other head becomes HKCU.
			return (key.Substring(0, i).ToUpperInvariant().StartsWith("HKLM") ? "HKLM" : "HKCU") + key.Substring(i);
		}

		public static bool KeyExists(string key)
		{
			if (!Split(key, out var root, out var sub, out var view))
			{
				return false;
			}
			try
			{
				using (RegistryKey bk = RegistryKey.OpenBaseKey(root == Registry.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser, view))
				{
					using (RegistryKey test = bk.OpenSubKey(sub))
					{
						return test != null;
					}
				}
			}
			catch
			{
				return false;
			}
		}
	}

	public static class Revogacao
	{
		private const string Produto = "pc";

		private const string Robo = "https://licencas.example/api/situacao";

		private const string RegPath = "Software\\PCLimpo";

		public static async Task<bool> ConferirAsync(bool forcar = false)
		{
			License lic = Licensing.Current;
			// No check is made without a license, for the "dono" type, or when the license has no
			// Id.
			if (lic == null || lic.Type == "dono" || string.IsNullOrEmpty(lic.Id))
			{
				return false;
			}
			if (!forcar && !Venceu())
			{
				return false;
			}
			string json;
			try
			{
				ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
				using (WebClient client = new WebClient())
				{
					client.Headers[HttpRequestHeader.UserAgent] = "PCLimpo/" + typeof(Revogacao).Assembly.GetName().Version?.ToString();
					string url = "https://licencas.example/api/situacao?produto=pc&id=" + Uri.EscapeDataString(lic.Id.ToLowerInvariant());
					// ConfigureAwait(false) keeps the continuation off the UI context.
					json = await client.DownloadStringTaskAsync(new Uri(url)).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			catch
			{
				// A network failure does not record the time, so the next call checks again.
				return false;
			}
			// The time is recorded only after a successful download, whatever the answer was.
			Marcar();
			if (!Revogada(json))
			{
				return false;
			}
			Licensing.Deactivate();
			return true;
		}

		public static bool Revogada(string json)
		{
			if (!string.IsNullOrEmpty(json))
			{
				// Spaces are removed first, so "situacao": "revogada" matches as well.
				return json.Replace(" ", "").Contains("\"situacao\":\"revogada\"");
			}
			return false;
		}

		private static bool Venceu()
		{
			try
			{
				using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\PCLimpo"))
				{
					string ultima = k?.GetValue("UltimaConferencia") as string;
					// The stored time is a round-trip UTC string. Example: last check 10 hours ago
					// gives false, and 30 hours ago gives true; a missing or unreadable value
					// counts as due.
					if (ultima != null && DateTime.TryParse(ultima, null, DateTimeStyles.RoundtripKind, out var d))
					{
						return (DateTime.UtcNow - d).TotalHours >= 24.0;
					}
					return true;
				}
			}
			catch
			{
				return true;
			}
		}

		private static void Marcar()
		{
			try
			{
				using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\PCLimpo"))
				{
					k.SetValue("UltimaConferencia", DateTime.UtcNow.ToString("o"));
				}
			}
			catch
			{
			}
		}
	}
}
