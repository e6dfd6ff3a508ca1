/*
 * Drives Updater.exe makeconfig through xdotool keystrokes and checks the update.cfg it writes by
 * reading it back with UpdateConfig. Each test polls for windows titled MakeConfigForm and tells
 * the form from a message box by their count or by excluding an already seen window id. The
 * updater is killed at the end because the form stays open.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Evnovo.Client.Updater.Tests
{
	// Updater.exe makeconfig under Xvfb, used through the keyboard; the form and its message boxes share its name
	public class MakeConfigFormTests
	{
		static string WaitForOneWindow(string other)
		{
			string[] windows = null;
			// Waits until exactly one such window is visible and it is not the given one; passing
			// a message box id waits for that box to close and the form to show.
			Assert.True(Helpers.WaitFor(() => (windows = Helpers.Windows("MakeConfigForm")).Length == 1 && windows[0] != other), "no window");
			return windows[0];
		}

		static void Keys(string window, string keys)
		{
			// --sync waits until the window has the focus, so the keys reach this window.
			Helpers.Xdotool("windowfocus --sync " + window + " key " + keys);
		}

		[Fact]
		public void WritesUpdateCfgFromTheFolderAndTheFields()
		{
			string folder = Helpers.NewClientFolder();
			string cfg = Path.Combine(folder, "update.cfg");
			File.WriteAllText(Path.Combine(folder, "listed.dat"), "abc");
			File.WriteAllText(Path.Combine(folder, "left-out.dat"), "x");
			File.WriteAllText(cfg, "Executable:client.exe\nDelete: old.dll\n");

			// The argument differs from left-out.dat only in case, yet the test expects that file
			// to be left out.
			Process updater = Helpers.StartMono(folder, "Updater.exe", "makeconfig Left-Out.dat");
			try
			{
				// "Write config" has the focus first; Main exe and its args follow it
				string form = WaitForOneWindow(null);
				// No message box comes first here because update.cfg exists, so its Executable and
				// Delete lines fill the form; two Tabs reach the args field.
				Keys(form, "Tab Tab type \"/a 1\"");
				Keys(form, "shift+Tab shift+Tab space");
				// A second window is the message shown once Write config has run.
				Assert.True(Helpers.WaitFor(() => Helpers.Windows("MakeConfigForm").Length == 2), "no message after Write config");

				UpdateConfig config = new UpdateConfig(File.ReadAllText(cfg));
				Assert.Equal("client.exe", config.Executable);
				Assert.Equal("/a 1", config.ExecutableArgs);
				Assert.Equal(new string[] { "old.dll" }, config.FilesToDelete);
				Assert.Contains(config.Files, f => f.Name == "listed.dat" && f.Hash == "900150983CD24FB0D6963F7D28E17F72");
				// update.cfg itself is never listed.
				Assert.DoesNotContain(config.Files, f => f.Name == "left-out.dat" || f.Name == "update.cfg");
			}
			finally
			{
				updater.Kill();
			}
		}

		[Fact]
		public void EmptyMainExeWritesNothing()
		{
			string folder = Helpers.NewClientFolder();
			Process updater = Helpers.StartMono(folder, "Updater.exe", "makeconfig");
			try
			{
				// First the message that there is no update.cfg to load
				string message = WaitForOneWindow(null);
				Helpers.Xdotool("key Return");
				// The form's window id differs from the closed message box; space presses Write
				// config with Main exe empty.
				Keys(WaitForOneWindow(message), "space");
				Assert.True(Helpers.WaitFor(() => Helpers.Windows("MakeConfigForm").Length == 2), "no message after Write config");
				Assert.False(File.Exists(Path.Combine(folder, "update.cfg")));
			}
			finally
			{
				updater.Kill();
			}
		}
	}
}
