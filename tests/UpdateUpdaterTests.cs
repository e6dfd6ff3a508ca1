/*
 * Runs UpdateUpdater.exe with a process id, a program path and its arguments. With new_updater.exe
 * present, the test expects the process to have exited, the file moved over Updater.exe and the
 * program started. Without it, a message box appears, Updater.exe stays and nothing starts.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Evnovo.Client.Updater.Tests
{
	public class UpdateUpdaterTests
	{
		[Fact]
		public void SwapsInNewUpdaterAndStartsTheProgram()
		{
			string folder = Helpers.NewClientFolder();
			File.WriteAllText(Path.Combine(folder, "new_updater.exe"), "new updater");
			Helpers.WriteClientScript(folder, "client.sh");
			Process running = Process.Start("sleep", "60");

			// The quoted "-a 1" reaches the script as one argument, which it echoes as -a 1.
			Process swap = Helpers.StartMono(folder, "UpdateUpdater.exe", running.Id + " " + Path.Combine(folder, "client.sh") + " \"-a 1\"");

			Assert.True(swap.WaitForExit(60000));
			Assert.True(running.HasExited);
			Assert.Equal("new updater", File.ReadAllText(Path.Combine(folder, "Updater.exe")));
			Assert.False(File.Exists(Path.Combine(folder, "new_updater.exe")));
			Assert.Equal("-a 1", Helpers.ReadClientArgs(folder, "client.sh"));
		}

		[Fact]
		public void MissingNewUpdaterIsReportedAndNothingStarts()
		{
			string folder = Helpers.NewClientFolder();
			Helpers.WriteClientScript(folder, "client.sh");
			// The process has already exited, so its id names no running process.
			Process ended = Process.Start("true");
			ended.WaitForExit();

			Process swap = Helpers.StartMono(folder, "UpdateUpdater.exe", ended.Id + " " + Path.Combine(folder, "client.sh"));
			try
			{
				Assert.True(Helpers.WaitFor(() => Helpers.Windows("UpdateUpdater").Length == 1), "no message box");
				Assert.False(File.Exists(Path.Combine(folder, "client.sh.args")));
				Assert.True(File.Exists(Path.Combine(folder, "Updater.exe")));
			}
			finally
			{
				swap.Kill();
			}
		}
	}
}
