// Runs the built xdel.exe under mono, as a user would, in a temporary folder of old and new files.

using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace xdel.Tests
{
	public class XdelTests : IDisposable
	{
		/// <summary>
		/// Climbs four levels from the test output folder to the program's Debug net48 build, so
		/// xdel.exe must already be built there before any test runs.
		/// </summary>
		static readonly string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", "Debug", "net48", "xdel.exe"));
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own empty temporary
		/// folder, which Dispose deletes with everything under it.
		/// </summary>
		readonly string root = Directory.CreateTempSubdirectory("xdel").FullName;

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		/// <summary>
		/// Creates a file at a path relative to the temporary folder, with parent folders, and
		/// writes its own name as content; old files get a write time ten days back, past the
		/// five-day cutoff the tests pass.
		/// </summary>
		string Make(string name, bool old)
		{
			string p = Path.Combine(root, name);
			Directory.CreateDirectory(Path.GetDirectoryName(p));
			File.WriteAllText(p, name);
			if (old)
				File.SetLastWriteTime(p, DateTime.Now.AddDays(-10));
			return p;
		}

		/// <summary>
		/// Runs from the temporary folder so relative targets such as "logs" resolve inside it, and
		/// returns standard output followed by standard error so assertions see both.
		/// </summary>
		string Run(params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono") { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.ArgumentList.Add(exe);
			foreach (string a in args)
				psi.ArgumentList.Add(a);
			// Makes Mono map Windows-style paths, so targets written with backslashes, as in the
			// wildcard tests, resolve to the forward-slash folders.
			psi.Environment["MONO_IOMAP"] = "all";
			using Process p = Process.Start(psi);
			string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
			p.WaitForExit();
			return output;
		}

		[Fact]
		public void HelpPrintsTheHelpText()
		{
			Assert.Contains("Usage: xdel <target>", Run("-h"));
		}

		[Fact]
		public void MtimeDeletesOldFilesOnly()
		{
			string old = Make(@"logs/old.txt", true);
			string fresh = Make(@"logs/new.txt", false);
			string oldSub = Make(@"logs/sub/old.txt", true);
			Run("logs", "-mtime", "now-5d");
			Assert.False(File.Exists(old));
			Assert.True(File.Exists(fresh));
			// Without -recurse, the old file one folder down must survive.
			Assert.True(File.Exists(oldSub));
		}

		[Fact]
		public void FileThatCannotBeDeletedIsSkippedAndTheRunGoesOn()
		{
			// Mono deletes a read-only file as Unix does, and root passes every permission;
			// the immutable flag makes File.Delete throw UnauthorizedAccessException.
			string locked = Make(@"logs/locked.txt", true);
			string old = Make(@"logs/old.txt", true);
			// The flag is cleared in finally, since an immutable file would stop Dispose from
			// deleting the temporary folder.
			Process.Start("chattr", "+i " + locked).WaitForExit();
			try {
				string output = Run("logs", "-mtime", "now-5d");
				Assert.Contains("Error deleting file (skipping): ", output);
				Assert.Contains("Finished at: ", output);
				Assert.False(File.Exists(old));
			} finally {
				Process.Start("chattr", "-i " + locked).WaitForExit();
			}
		}

		[Fact]
		public void CtimeWithWildcardDeletesOnlyOldMatchingFiles()
		{
			string oldTmp = Make(@"logs/a.tmp", true);
			string newTmp = Make(@"logs/b.tmp", false);
			string oldTxt = Make(@"logs/c.txt", true);
			string here = Make(@"d.tmp", true);
			// The pattern names the logs folder, so d.tmp at the top level must stay until the
			// second run targets the current folder.
			Run(@"logs\*.tmp*", "-ctime", "now-5d");
			Assert.False(File.Exists(oldTmp));
			Assert.True(File.Exists(newTmp));
			Assert.True(File.Exists(oldTxt));
			Assert.True(File.Exists(here));
			Run("*.tmp*", "-ctime", "now-5d");
			Assert.False(File.Exists(here));
		}

		[Theory]
		[InlineData(1, "logs", "-ctime", "now-5d", "-mtime", "now-5d")]
		[InlineData(2, "logs", "-ctime", "now-5d", "-mtime", "now-5d", "-recurse")]
		public void EntryOlderByBothTimesIsSelectedOnce(int selected, params string[] args)
		{
			Make(@"logs/old.txt", true);
			Make(@"logs/sub/old.txt", true);
			// Splitting on "DEL:" yields one more piece than there are matches, so the count is
			// Length - 1: 1 without -recurse, 2 with it, one per file even though both time
			// options are given.
			Assert.Equal(selected, Run(args).Split("DEL:").Length - 1);
		}

		[Fact]
		public void ListonlyListsAndDeletesNothing()
		{
			string old = Make(@"logs/old.txt", true);
			string output = Run("logs", "-mtime", "now-5d", "-listonly");
			Assert.Contains("DEL: [file] " + old, output);
			Assert.DoesNotContain("Deleted", output);
			Assert.True(File.Exists(old));
		}

		[Fact]
		public void RecurseDeletesOldFilesInSubfolders()
		{
			string oldSub = Make(@"logs/sub/old.txt", true);
			string newSub = Make(@"logs/sub/new.txt", false);
			Run("logs", "-recurse", "-mtime", "now-5d");
			Assert.False(File.Exists(oldSub));
			Assert.True(File.Exists(newSub));
		}

		[Fact]
		public void RecurseWithWildcardGoesIntoEverySubfolder()
		{
			string oldTmp = Make(@"logs/archive/c.tmp", true);
			string oldTxt = Make(@"logs/archive/d.txt", true);
			Run(@"logs\*.tmp*", "-recurse", "-mtime", "now-5d");
			Assert.False(File.Exists(oldTmp));
			Assert.True(File.Exists(oldTxt));
		}

		[Fact]
		public void DirsonlyDeletesOldFolderWithAllItHolds()
		{
			string inside = Make(@"logs/sub/new.txt", false);
			string oldFile = Make(@"logs/old.txt", true);
			// Runs after Make because creating the file updates the folder's write time; the
			// folder must then vanish even though the file inside is new.
			Directory.SetLastWriteTime(Path.GetDirectoryName(inside), DateTime.Now.AddDays(-10));
			Run("logs", "-dirsonly", "-mtime", "now-5d");
			Assert.False(Directory.Exists(Path.GetDirectoryName(inside)));
			Assert.True(File.Exists(oldFile));
		}

		[Fact]
		public void DologWritesLogHeadedByCommandLine()
		{
			Make(@"logs/old.txt", true);
			Run("logs", "-mtime", "now-5d", "-dolog");
			// The log is expected in the working directory, its first line echoing the arguments
			// joined by spaces.
			string[] log = File.ReadAllLines(Path.Combine(root, "xdel.log.txt"));
			Assert.Equal("logs -mtime now-5d -dolog", log[0]);
			Assert.Contains(log, l => l.StartsWith("DEL: [file] ") && l.EndsWith("... Deleted"));
		}

		[Fact]
		public void DebugPrintsEachAnalyzedEntry()
		{
			string a = Make(@"logs/a.txt", false);
			string b = Make(@"logs/b.txt", false);
			// Both files are new, so nothing is selected, yet each must still be reported as
			// analyzed.
			string output = Run("logs", "-mtime", "now-5d", "-debug");
			Assert.Contains("analyzing:" + a, output);
			Assert.Contains("analyzing:" + b, output);
		}

		[Theory]
		[InlineData("Error: Unable to parse mtime.", "logs", "-mtime", "now-7h")]
		[InlineData("Error: Unable to parse ctime.", "logs", "-ctime")]
		[InlineData("Error: Unable to parse mtime.", "logs", "-mtime")]
		public void UnparseableOrMissingTimeIsAnErrorAndDeletesNothing(string error, params string[] args)
		{
			string old = Make(@"logs/old.txt", true);
			string output = Run(args);
			Assert.Contains(error, output);
			// A missing or unparseable time must yield the plain message, not an exception trace,
			// and leave the old file in place.
			Assert.DoesNotContain("Exception", output);
			Assert.True(File.Exists(old));
		}
	}
}
