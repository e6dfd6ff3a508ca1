/*
 * Runs Updater.exe against a local HttpListener that serves files from a temporary publish folder
 * and records each requested path. Each test fills the publish folder with an update.cfg and files
 * and runs the updater in a fresh client folder. It then checks the client files, the arguments
 * the client script got and which files were fetched. Dispose closes the listener, which makes
 * GetContext throw and ends the serving thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Evnovo.Client.Updater.Tests
{
	public class UpdaterTests : IDisposable
	{
		readonly string			publish = Path.Combine(Path.GetTempPath(), "updater-publish-" + Guid.NewGuid().ToString("N"));
		readonly string			client = Helpers.NewClientFolder();
		readonly HttpListener	server = new HttpListener();
		/// <summary>
		/// Written by the serving thread under a lock; holds paths without the leading slash.
		/// </summary>
		readonly List<string>	requested = new List<string>();
		readonly string			serverUrl;

		// A static file server over the publish folder, on a free loopback port
		public UpdaterTests()
		{
			Directory.CreateDirectory(publish);
			// Port 0 lets the system choose a free port; the probe is stopped so HttpListener can
			// bind the same port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			serverUrl = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
			probe.Stop();
			server.Prefixes.Add(serverUrl);
			server.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		void Serve()
		{
			while (server.IsListening)
			{
				HttpListenerContext context;
				// GetContext throws once the listener is closed, by Dispose or by a test, and the
				// thread then returns.
				try { context = server.GetContext(); }
				catch (Exception) { return; }
				// "/sub/x.txt" becomes "sub/x.txt", which joins under publish; a missing file gets
				// a 404 with an empty body.
				string name = context.Request.Url.AbsolutePath.TrimStart('/');
				lock (requested)
					requested.Add(name);
				string path = Path.Combine(publish, name);
				if (File.Exists(path))
				{
					byte[] data = File.ReadAllBytes(path);
					context.Response.OutputStream.Write(data, 0, data.Length);
				}
				else
					context.Response.StatusCode = 404;
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			server.Close();
		}

		void Publish(string name, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(publish, name)));
			File.WriteAllText(Path.Combine(publish, name), text);
		}

		string Hash(string folder, string name)
		{
			// Uses the updater's own hash function, so the listed text has the same format the
			// updater compares against.
			return Program.GetFileMD5Hash(Path.Combine(folder, name));
		}

		// Updater.exe ends its own process once it has started the client
		void RunUpdater()
		{
			Process updater = Helpers.StartMono(client, "Updater.exe", "upd_server=" + serverUrl + " -own");
			// Waits at most a minute, killing the updater before the assert so it does not outlive
			// a failed test.
			bool ended = updater.WaitForExit(60000);
			if (!ended)
				updater.Kill();
			Assert.True(ended, "Updater.exe did not end");
		}

		[Fact]
		public void UpdatesTheClientFolderAndStartsTheClient()
		{
			Publish("new.txt", "new");
			Publish("changed.txt", "server");
			Publish("same.txt", "same");
			Publish("sub/x.txt", "in sub");
			File.WriteAllText(Path.Combine(client, "changed.txt"), "local");
			File.WriteAllText(Path.Combine(client, "same.txt"), "same");
			File.WriteAllText(Path.Combine(client, "old.txt"), "old");
			Helpers.WriteClientScript(client, "client.sh");
			// CRLF line ends; same.txt already matches locally, and old.txt is listed for
			// deletion.
			Publish("update.cfg", "Executable:client.sh\r\nExecutableArgs:-x 1\r\n"
				+ "File:new.txt " + Hash(publish, "new.txt") + "\r\nFile:changed.txt " + Hash(publish, "changed.txt") + "\r\n"
				+ "File:same.txt " + Hash(publish, "same.txt") + "\r\nFile:sub/x.txt " + Hash(publish, "sub/x.txt") + "\r\nDelete: old.txt\r\n");

			RunUpdater();

			// The client gets ExecutableArgs first, then the updater's own arguments.
			Assert.Equal("-x 1 upd_server=" + serverUrl + " -own", Helpers.ReadClientArgs(client, "client.sh"));
			Assert.Equal("new", File.ReadAllText(Path.Combine(client, "new.txt")));
			Assert.Equal("server", File.ReadAllText(Path.Combine(client, "changed.txt")));
			Assert.Equal("in sub", File.ReadAllText(Path.Combine(client, "sub", "x.txt")));
			Assert.False(File.Exists(Path.Combine(client, "old.txt")));
			// same.txt already matched its listed hash, so it must never have been fetched.
			Assert.DoesNotContain("same.txt", requested);
		}

		[Fact]
		public void NewUpdaterIsSwappedInThroughUpdateUpdater()
		{
			// Appending to a copy of the built updater gives a published Updater.exe whose hash
			// differs from the client's copy.
			File.Copy(Path.Combine(client, "Updater.exe"), Path.Combine(publish, "Updater.exe"));
			File.AppendAllText(Path.Combine(publish, "Updater.exe"), "new");
			Helpers.WriteClientScript(client, "client.sh");
			Publish("update.cfg", "Executable:client.sh\nFile:Updater.exe " + Hash(publish, "Updater.exe") + "\n");

			RunUpdater();

			Assert.Equal("upd_server=" + serverUrl + " -own", Helpers.ReadClientArgs(client, "client.sh"));
			Assert.Equal(File.ReadAllBytes(Path.Combine(publish, "Updater.exe")), File.ReadAllBytes(Path.Combine(client, "Updater.exe")));
			// new_updater.exe is the name UpdateUpdater moves over Updater.exe, so none may be
			// left behind.
			Assert.False(File.Exists(Path.Combine(client, "new_updater.exe")));
		}

		[Fact]
		public void UnreachableServerDeletesTheLocalConfig()
		{
			File.WriteAllText(Path.Combine(client, "update.cfg"), "Executable:client.sh\n");
			// Closing the listener before the run makes every request fail.
			server.Close();

			// The error message box keeps the updater open until it is closed
			Process updater = Helpers.StartMono(client, "Updater.exe", "upd_server=" + serverUrl);
			// The deleted update.cfg is the visible sign that the error path ran; the kill ends
			// the process held open by the message box.
			Assert.True(Helpers.WaitFor(() => !File.Exists(Path.Combine(client, "update.cfg"))));
			updater.Kill();
		}

		[Fact]
		public void FailedDownloadKeepsTheLocalFileAndStartsNothing()
		{
			File.WriteAllText(Path.Combine(client, "update.cfg"), "Executable:client.sh\n");
			File.WriteAllText(Path.Combine(client, "kept.txt"), "local");
			Helpers.WriteClientScript(client, "client.sh");
			// kept.txt is not in the publish folder, so its download gets a 404.
			Publish("update.cfg", "Executable:client.sh\nFile:kept.txt 0CC175B9C0F1B6A831C399E269772661\n");

			Process updater = Helpers.StartMono(client, "Updater.exe", "upd_server=" + serverUrl);
			Assert.True(Helpers.WaitFor(() => !File.Exists(Path.Combine(client, "update.cfg"))), "no error path");
			updater.Kill();
			// The failed download must leave the local copy untouched and start no client.
			Assert.Equal("local", File.ReadAllText(Path.Combine(client, "kept.txt")));
			Assert.False(File.Exists(Path.Combine(client, "client.sh.args")));
		}

		[Fact]
		public void UpdateConfigReadsWhatMakeConfigWrites()
		{
			// The blank lines and the "  " line have no colon and are skipped, and LF-only line
			// ends split too. Trim removes the double space before ABC and the spaces around "-a
			// b", and with no Executable line that field stays null.
			UpdateConfig config = new UpdateConfig("File:my file.dll  ABC\r\n\r\nExecutableArgs: -a b \r\nDelete: old.dll\r\n  \nFile:sub/x.txt DEF");

			Assert.Null(config.Executable);
			Assert.Equal("-a b", config.ExecutableArgs);
			Assert.Equal(new string[] { "old.dll" }, config.FilesToDelete);
			Assert.Equal(2, config.Files.Count);
			Assert.Equal("my file.dll", config.Files[0].Name);
			Assert.Equal("ABC", config.Files[0].Hash);
			Assert.Equal("sub/x.txt", config.Files[1].Name);
			Assert.Equal("DEF", config.Files[1].Hash);
		}
	}
}
