using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// The programs share one X display and its keyboard focus
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evnovo.Client.Updater.Tests
{
	// Client folders in /tmp holding the built programs, and the programs started in them under Mono
	static class Helpers
	{
		public static readonly string	BuildFolder = AppDomain.CurrentDomain.BaseDirectory;

		public static string NewClientFolder()
		{
			string folder = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			foreach (string pattern in new string[] { "*.exe", "System.*.dll" })
				foreach (string file in Directory.GetFiles(BuildFolder, pattern))
					File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			return folder;
		}

		// A client program: a shell script that writes its arguments to NAME.args
		public static void WriteClientScript(string folder, string name)
		{
			string path = Path.Combine(folder, name);
			File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
			Process.Start("chmod", "+x " + path).WaitForExit();
		}

		// What the client program was started with, once it has run
		public static string ReadClientArgs(string folder, string name)
		{
			string path = Path.Combine(folder, name + ".args");
			Assert.True(WaitFor(() => File.Exists(path) && new FileInfo(path).Length > 0), name + " did not run");
			return File.ReadAllText(path).TrimEnd('\n');
		}

		public static Process StartMono(string folder, string exe, string args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + args);
			info.WorkingDirectory = folder;
			info.UseShellExecute = false;
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(info);
		}

		public static string Xdotool(string args)
		{
			ProcessStartInfo info = new ProcessStartInfo("xdotool", args);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			using (Process p = Process.Start(info))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		// The visible windows with this title
		public static string[] Windows(string title)
		{
			return Xdotool("search --onlyvisible --name ^" + title + "$").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		public static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 600 && !condition(); i++)
				Thread.Sleep(100);
			return condition();
		}
	}
}
