// xdel.cs
// xdel = deletes files by creation time or last modified time

using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;

namespace xdel
{
	/// <summary>
	/// Holds all options as static fields that Main fills from the arguments; the collectors read
	/// them to pick entries and the delete loop reads them to report and remove each one.
	/// </summary>
	class App
	{
		static DateTime ctime;
		static DateTime mtime;
		static string directory;
		static string pattern;
		static string cmdline;
		static bool usectime = false;
		static bool usemtime = false;
		/// <summary>
		/// The -dirsonly and -filesonly switches each set this pair to opposite values, so at most
		/// one is true and the last switch given wins; files is the default.
		/// </summary>
		static bool filesonly = true;
		static bool dirsonly = false;
		static bool listonly = false;
		static bool recurse = false;
		/// <summary>
		/// Candidate FileSystemInfo entries, in the order they were found, that the delete loop
		/// acts on.
		/// </summary>
		static ArrayList files = new ArrayList();
		/// <summary>
		/// Opened lazily by Log on the first write when logging is on, and closed at the end of
		/// Main.
		/// </summary>
		static StreamWriter sw;
		static bool debug = false;
		static bool dolog = false;
		
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length == 0) {
				Help();
				return;
			} else {
				// Logging is turned on before the main parse so that the "Run at" line and the
				// command line header already reach the log file. Because this is a substring
				// search on the joined arguments, any argument containing "-dolog" turns it on.
				if (String.Join(",", args).IndexOf("-dolog") >= 0)
					dolog = true;
			}

			cmdline = String.Join(" ", args);

			WriteLine("Run at: " + DateTime.Now);

			for (int i = 0; i < args.Length; i++) {
				switch (args[i]) {
					case "-ctime":
						// ParseTime signals failure with DateTime.MinValue, and the same value
						// stands in when the switch is the last argument, so both cases end the
						// run with this error.
						ctime = i+1 < args.Length ? ParseTime(args[i+1]) : DateTime.MinValue;
						if (ctime == DateTime.MinValue) {
							Console.Error.WriteLine("Error: Unable to parse ctime.");
							return;
						}
						i++; // skip past date
						WriteLine("Looking at files with creation time older than: " + ctime.ToString());
						usectime = true;
						break;
					case "-mtime":
						mtime = i+1 < args.Length ? ParseTime(args[i+1]) : DateTime.MinValue;
						if (mtime == DateTime.MinValue) {
							Console.Error.WriteLine("Error: Unable to parse mtime.");
							return;
						}
						i++; // skip past date
						WriteLine("Looking at files with modification time older than: " + mtime.ToString());
						usemtime = true;
						break;
					case "-recurse":
						recurse = true;
						break;
					case "-dirsonly":
						dirsonly = true;
						filesonly = false;
						break;
					case "-filesonly":
						dirsonly = false;
						filesonly = true;
						break;
					case "-listonly":
						listonly = true;
						break;
					case "-debug":
						debug = true;
						break;
					case "-dolog":
						dolog = true;
						break;
					case "xdel":
						break;
					case "xdel.exe":
						break;
					case "-?":
					case "-h":
					case "--help":
					case "/?":
						Help();
						return;
					default:
						// Any argument that is not a known switch is taken as the target, so if
						// several are given, the last one replaces the earlier ones.
						SetDirPat(args[i]);
						break;
				}

			}

			if (directory == null) {
				Console.Error.WriteLine("Error: No target given.");
				return;
			}

			WriteLine("Directory: " + directory);
			WriteLine("Pattern: " + pattern);

			if (recurse) {
				files = GetFilesRecurse();
			} else {
				DirectoryInfo di = new DirectoryInfo(directory);
				FileSystemInfo[] fsis = di.GetFileSystemInfos(pattern);

				foreach (FileSystemInfo fsi in fsis) {
					if (debug)
						WriteLine("analyzing:" + fsi.FullName);
					// An entry qualifies if either test passes: the creation time is checked
					// first, and the modification time only when that fails. If neither -ctime nor
					// -mtime was given, nothing is selected.
					if (usectime && fsi.CreationTime < ctime) {
						if (filesonly && (fsi.Attributes & FileAttributes.Directory) != FileAttributes.Directory) {
							files.Add(fsi);
						}
						if (dirsonly && (fsi.Attributes & FileAttributes.Directory) == FileAttributes.Directory) {
							files.Add(fsi);
						}
					} else if (usemtime && fsi.LastWriteTime < mtime) {
						if (filesonly && (fsi.Attributes & FileAttributes.Directory) != FileAttributes.Directory) {
							files.Add(fsi);
						}
						if (dirsonly && (fsi.Attributes & FileAttributes.Directory) == FileAttributes.Directory) {
							files.Add(fsi);
						}
					}

				}
			}

	
			// With -listonly each entry is only printed. Otherwise it is deleted, and a failure is
			// reported for that entry without stopping the rest.
			foreach (FileSystemInfo fsi in files) {
				string type = "file";
				if (fsi is DirectoryInfo) type = "dir";
				Write("DEL: [" + type + "] " + fsi.FullName);
				if (usectime)
					Write(" (ctime:" + fsi.CreationTime + ")");
				if (usemtime)
					Write(" (mtime:" + fsi.LastWriteTime + ")");

				if (!listonly) {
					// A folder is checked to still exist at delete time because an earlier
					// recursive delete may already have removed it with its parent.
					if (fsi is DirectoryInfo) {
						if (Directory.Exists(fsi.FullName)) {
							try {
								// Passing true removes the folder together with everything inside
								// it.
								Directory.Delete(fsi.FullName, true);
								Write("... Deleted");
							} catch (System.IO.IOException e) {
								Write("Error deleting dir (skipping): " + e.Message);
							} catch (UnauthorizedAccessException e) {
								Write("Error deleting dir (skipping): " + e.Message);
							}
						}
					} else {
						try {
							File.Delete(fsi.FullName);
							Write("... Deleted");
						} catch (System.IO.IOException e) {
							Write("Error deleting file (skipping): " + e.Message);
						} catch (UnauthorizedAccessException e) {
							Write("Error deleting file (skipping): " + e.Message);
						}
					}
				}
				// Ends the line that the Write calls above left open.
				WriteLine("");
			}
			
			WriteLine("Finished at: " + DateTime.Now);
			WriteLine("");

			if (sw != null) sw.Close();
		}
		
		static void Write(string txt) {
			Log(txt, true);
		}
		
		static void WriteLine(string txt) {
			Log(txt, false);
		}
		
		/// <summary>
		/// When dolog is set, output is appended to xdel.log.txt in the current working directory.
		/// AutoFlush keeps the file current after each write, and the command line is written as a
		/// header the first time the file is opened in a run.
		/// </summary>
		static void Log(string txt, bool noNewline) {
			if (dolog) {
				if (sw == null) {
					sw = new StreamWriter("xdel.log.txt", true);
					sw.AutoFlush = true;
					sw.WriteLine(cmdline);
				}
				if (noNewline) {
					sw.Write(txt);
				} else {
					sw.WriteLine(txt);
				}
			}
			
			if (noNewline) {
				Console.Write(txt);
			} else {
				Console.WriteLine(txt);
			}
		}

		static bool CheckIfDirectory(string p)
		{
			return Directory.Exists(p);
		}

		/// <summary>
		/// Applies the same selection as the non-recursive path, but tests for a folder with a disk
		/// lookup instead of the entry's attributes. Entries of the top folder come first, then
		/// each subfolder's entries depth-first.
		/// </summary>
		static ArrayList GetFilesRecurse()
		{
			ArrayList items = new ArrayList();

			DirectoryInfo di = new DirectoryInfo(directory);
			FileSystemInfo[] fsis = di.GetFileSystemInfos(pattern);

			foreach (FileSystemInfo fsi in fsis) {
				
				if (debug)
					WriteLine("analyzing:" + fsi.FullName);

				if (usectime && fsi.CreationTime < ctime) {
					if (filesonly && !CheckIfDirectory(fsi.FullName)) {
						items.Add(fsi);
					}
					if (dirsonly && CheckIfDirectory(fsi.FullName)) {
						items.Add(fsi);
					}
				} else if (usemtime && fsi.LastWriteTime < mtime) {
					if (filesonly && !CheckIfDirectory(fsi.FullName)) {
						items.Add(fsi);
					}
					if (dirsonly && CheckIfDirectory(fsi.FullName)) {
						items.Add(fsi);
					}
				}
			}

			// GetDirectories takes no pattern, so the walk descends into every subfolder even when
			// the pattern would not match that folder's name.
			foreach (DirectoryInfo sub in di.GetDirectories()) {
				GetFilesRecurseSub(sub.FullName, items);
			}

			return items;
		}

		/// <summary>
		/// Appends matches to the shared items list in place rather than returning a new list, then
		/// recurses into its own subfolders.
		/// </summary>
		static void GetFilesRecurseSub(string p, ArrayList items)
		{
			DirectoryInfo di = new DirectoryInfo(p);
			FileSystemInfo[] fsis = di.GetFileSystemInfos(pattern);

			foreach (FileSystemInfo fsi in fsis) {
				
				if (debug)
					WriteLine("analyzing:" + fsi.FullName);

				if (usectime && fsi.CreationTime < ctime) {
					if (filesonly && !CheckIfDirectory(fsi.FullName)) {
						items.Add(fsi);
					}
					if (dirsonly && CheckIfDirectory(fsi.FullName)) {
						items.Add(fsi);
					}
				} else if (usemtime && fsi.LastWriteTime < mtime) {
					if (filesonly && !CheckIfDirectory(fsi.FullName)) {
						items.Add(fsi);
					}
					if (dirsonly && CheckIfDirectory(fsi.FullName)) {
						items.Add(fsi);
					}
				}
			}

			foreach (DirectoryInfo sub in di.GetDirectories()) {
				GetFilesRecurseSub(sub.FullName, items);
			}

		}

		static void SetDirPat(string path)
		{
			// Because .NET doesn't support wildcards in the root and we do, deal with it.
			if (!path.EndsWith("*")) {
				// Without a trailing '*', the whole argument is the directory and every entry in
				// it matches, e.g. "C:\logs" gives directory "C:\logs" and pattern "*".
				pattern = "*";
				directory = path;
				if (directory.EndsWith("\"")) {
					// optimizeish .. might break things, but we need to account for funny double quote escape.
					directory = directory.Substring(0, directory.Length-1);
				}
			} else {
				// With a trailing '*', the text after the last backslash becomes the pattern and
				// the rest stays as the directory, e.g. "C:\logs\*.tmp*" gives directory
				// "C:\logs\" and pattern "*.tmp*"; a bare "*.tmp*" looks in the current folder.
				pattern = path.Substring(path.LastIndexOf("\\")+1);
				directory = path.Substring(0, path.Length-pattern.Length);
				if (directory.Length == 0)
					directory = ".";
			}
		}

		/// <summary>
		/// Accepts only "now" (any case) followed by "-&lt;N&gt;d" and returns the current time
		/// minus N days, e.g. "now-7d" gives seven days ago. Any other form returns
		/// DateTime.MinValue, which the caller treats as a parse error.
		/// </summary>
		static DateTime ParseTime(string time)
		{
			int curi = 0;
			DateTime now = DateTime.Now;

			// now
			if (time.Length >= 3 && time.Substring(curi, 3).ToLower() == "now") {
				now = DateTime.Now;
				curi += 3;
			} else {
				return DateTime.MinValue;
			}

			Match m = Regex.Match(time, @"\-(?<num>\d+)d");
			if (m.Success) {
				int num = int.Parse(m.Groups["num"].Value);
				now = now.AddDays(num * -1);
			} else {
				return DateTime.MinValue;
			}
			
			return now;
		}

		static void Help()
		{
			// Prints the readme embedded in the assembly to the console only, so help text never
			// goes to the log.
			System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("xdel.readme.txt");
			StreamReader sr = new StreamReader(s);
			Console.Write(sr.ReadToEnd());
		}
	}
}
