/*
 * Downloads an update manifest from a server, deletes and replaces local files under the
 * application's startup folder, then starts the target program. The form's Shown handler queues
 * WorkThread on the thread pool. That worker fetches update.cfg through one WebClient, compares
 * MD5 hashes with local files, and downloads each changed file one at a time, blocking until each
 * one completes. Progress and file-name updates reach the labels and bars through helpers that
 * re-enter themselves on the UI thread via Invoke. When the updater itself changed, control passes
 * to UpdateUpdater.exe with this process id instead of starting the program directly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace Evnovo.Client.Updater
{
	public class FormMain : Form
	{
		private System.ComponentModel.IContainer components;

		private Label lblFile;
		/// <summary>
		/// Per-file bar, driven by the download percentage (0 to 100) and reset to 0 by SetFileName
		/// for each new file.
		/// </summary>
		private ProgressBar prbFile;
		/// <summary>
		/// Overall bar; its maximum is 100 per file to download, and it grows by each change in the
		/// per-file percentage.
		/// </summary>
		private ProgressBar prbTotal;
		private Label lblTotal;

		public FormMain()
		{
			InitializeComponent();

			// The form uses AutoScaleMode.None, so the layout is scaled by hand from the screen
			// DPI against the 96 DPI baseline; at 144 DPI both factors are 1.5.
			Graphics g = this.CreateGraphics();
			float dx = g.DpiX / 96.0f;
			float dy = g.DpiY / 96.0f;
			g.Dispose();
			Scale(new SizeF(dx, dy));
		}

		private void FormMain_Shown(object sender, EventArgs e)
		{
			// The update runs off the UI thread so the form can repaint while files download; the
			// worker reports back only through the Invoke-based helpers.
			ThreadPool.QueueUserWorkItem(WorkThread);
		}

		private string ConvertToLocalPath(string path)
		{
			// Names in update.cfg use forward slashes; these become backslashes so they combine
			// with local paths, e.g. data/a.dll becomes data\a.dll.
			return path.Replace('/', '\\');
		}

		private string GetDirectoryName(string path)
		{
			return Path.GetDirectoryName(ConvertToLocalPath(path));
		}

		private string GetPathInStartupFolder(string name)
		{
			// Resolves a manifest name under the startup folder and throws if the result lies
			// outside it, so a name such as ..\x.dll is rejected before any delete or write.
			string baseDir = Path.GetFullPath(Application.StartupPath);
			// The trailing separator makes the prefix test match whole folder names; without it
			// C:\App would also accept C:\AppOther\x.
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
				baseDir += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(Path.Combine(baseDir, ConvertToLocalPath(name)));
			if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException("Недопустимое имя файла: " + name);
			return fullPath;
		}

		private void CreateDirectories(string path)
		{
			// Takes a path relative to the startup folder and creates each missing level in turn
			// beneath Application.StartupPath.
			if (Directory.Exists(path)) return;

			string[]	dirs = path.Split('\\');
			string		curPath = Application.StartupPath;
			foreach (string d in dirs)
			{
				curPath = Path.Combine(curPath, d);
				if (!Directory.Exists(curPath))
					Directory.CreateDirectory(curPath);
			}
		}

		private void WorkThread(object notUsed)
		{
            try
            {
                WebClient client = new WebClient();
                client.UseDefaultCredentials = false;
                // The server address comes from the upd_server startup argument, with a default;
                // update.cfg and every file name resolve against it. Caching is disabled so the
                // manifest and files are always fetched fresh.
                client.BaseAddress = Program.GetArgumentValue("upd_server", "http://update.vendor.example/app/");
                client.Credentials = null;
                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

                UpdateConfig config = new UpdateConfig(client.DownloadString("update.cfg"));

                client.DownloadProgressChanged += cl_DownloadProgressChanged;
                Exception downloadError = null;
                AutoResetEvent downloaded = new AutoResetEvent(false);
                // The completion handler stores the error and signals the event; the download loop
                // reads downloadError only after waiting on it.
                client.DownloadFileCompleted += (sender, e) => { downloadError = e.Error; downloaded.Set(); };

                // Delete files listed for removal
                for (int i = 0; i < config.FilesToDelete.Count; i++)
                {
                    // Names are lowercased and trimmed before the comparison below, so the two
                    // updater executables are kept whatever their case in the manifest.
                    string deleteFileName = config.FilesToDelete[i].ToLower().Trim();

                    string deleteFilePath = GetPathInStartupFolder(deleteFileName);

                    if (deleteFileName != "updater.exe" &&
                        deleteFileName != "updateupdater.exe" &&
                        File.Exists(deleteFilePath))
                    {
                        File.Delete(deleteFilePath);
                    }
                }
                
                // Set only when updater.exe exists locally and its hash differs; a missing
                // updater.exe is downloaded but does not trigger the UpdateUpdater handoff.
                bool mustReloadUpdater = false;
                // Create list of a files to update
                List<UpdateFile> files = new List<UpdateFile>();

                foreach (UpdateFile f in config.Files)
                {
                    string localPath = GetPathInStartupFolder(f.Name);
                    if (!File.Exists(localPath))
                        files.Add(f);
                    else if (f.Hash != Program.GetFileMD5Hash(localPath))
                    {
                        if (f.Name.ToLower().Trim() == "updater.exe")
                            mustReloadUpdater = true;
                        files.Add(f);
                    }
                }

                // Если обновление есть - обновляем!
                if (files.Count != 0)
                {
                    string executableFileName = Path.Combine(Application.StartupPath, "Evnovo.Client.exe").ToLower();
                    
                    // Close running Evnovo.Client.exe processes if the user agrees
                    foreach (Process process in Process.GetProcesses())
                        try
                        {
                            // MainModule throws for processes that cannot be inspected, and the
                            // empty catch skips them. A running copy is killed only when the user
                            // answers Yes.
                            if (process.MainModule.FileName.ToLower() == executableFileName &&
                                MessageBox.Show("Для продолжения обновления требуется закрытие всех запущенных копий Тур1", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                process.Kill();
                        }
                        catch
                        { }

                    // Each file counts for 100 units, matching the per-file percentage; with 3
                    // files the total bar runs to 300.
                    SetTotalProgressMax(files.Count * 100);

                    // Download files
                    foreach (UpdateFile f in files)
                    {
                        SetFileName(f.Name);
                        string targetPath = GetPathInStartupFolder(f.Name);
                        // Files are downloaded to a $tmp_ copy beside the target, so the target is
                        // only replaced after a complete download.
                        string tmpPath = Path.Combine(Path.GetDirectoryName(targetPath), "$tmp_" + Path.GetFileName(targetPath));
                        string directory = GetDirectoryName(f.Name);
                        CreateDirectories(directory);
                        
                        if (f.Name.ToLower().Trim() == "updater.exe")
                            client.DownloadFileAsync(new Uri(f.Name, UriKind.Relative), Path.Combine(Application.StartupPath, "new_updater.exe"));
                        else
                        {
                            File.Delete(tmpPath);
                            client.DownloadFileAsync(new Uri(f.Name, UriKind.Relative), tmpPath);
                        }

                        // IsBusy is polled until the transfer ends, then the event wait makes sure
                        // the completion handler has run and set downloadError before it is
                        // checked.
                        while (client.IsBusy)
                            Thread.Sleep(50);
                        // The result comes with DownloadFileCompleted, after IsBusy has gone false
                        downloaded.WaitOne();
                        if (downloadError != null)
                            throw downloadError;

                        if (f.Name.ToLower().Trim() != "updater.exe")
                        {
                            // The target is deleted first because File.Move fails when the
                            // destination already exists.
                            File.Delete(targetPath);
                            File.Move(
                                tmpPath,
                                targetPath);
                        }
                    }
                }

                // This process's own command-line arguments are passed on to the started program
                // after the manifest's ExecutableArgs.
                string startupArguments = string.Join(" ", Program.StartupArgs);

                // Перезапускаем клиент
                if (mustReloadUpdater)
                {
                    string pid = Process.GetCurrentProcess().Id.ToString();

                    string updateUpdater = Path.Combine(Application.StartupPath, "UpdateUpdater.exe");
                    if (config.Executable == null)
                        Process.Start(updateUpdater, pid);
                    else
                    {
                        // UpdateUpdater.exe gets three quoted arguments: this process id, the full
                        // path of the program to start, and its combined arguments.
                        string arguments = string.Format("\"{0}\" \"{1}\" \"{2}\"", pid, Path.Combine(Application.StartupPath, config.Executable), config.ExecutableArgs + " " + startupArguments);
                        Process.Start(updateUpdater, arguments);
                    }
                }
                else
                {
                    if (config.Executable != null)
                        Process.Start(Path.Combine(Application.StartupPath, config.Executable), config.ExecutableArgs + " " + startupArguments);
                }

                // Закрываем текущее окно
                Process.GetCurrentProcess().Kill();
                Application.Exit();
            }
            catch (Exception e)
            {
                // On any failure the local update.cfg is removed, the error is shown on the UI
                // thread and the process ends.
                File.Delete(Path.Combine(Application.StartupPath, "update.cfg"));
                ShowMessageBox("Ошибка: " + e.Message);
                Process.GetCurrentProcess().Kill();
                Application.Exit();
            }            
		}

		private void ShowMessageBox(object message)
		{
			// ShowMessageBox, SetFileName and SetTotalProgressMax take object so they match
			// WaitCallback and can re-invoke themselves on the UI thread when called from the
			// worker.
			if (this.InvokeRequired)
			{
				this.Invoke(new WaitCallback(ShowMessageBox), message);
				return;
			}

			MessageBox.Show((string)message, "Обновление Тур1", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		private void cl_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new DownloadProgressChangedEventHandler(cl_DownloadProgressChanged), sender, e);
				return;
			}

			// The total grows by the change since the last report: if the file bar is at 40 and 70
			// arrives, the total gains 30.
			prbTotal.Value += e.ProgressPercentage - prbFile.Value;
			prbFile.Value = e.ProgressPercentage;
		}

		private void SetFileName(object fileName)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new WaitCallback(SetFileName), fileName);
				return;
			}

			lblFile.Text = (string)fileName;
			prbFile.Value = 0;
		}

		private void SetTotalProgressMax(object max)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new WaitCallback(SetTotalProgressMax), max);
				return;
			}

			prbTotal.Maximum = (int)max;
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager	resources	= new System.ComponentModel.ComponentResourceManager(typeof(Evnovo.Client.Updater.FormMain));
			this.lblFile = new System.Windows.Forms.Label();
			this.prbFile = new System.Windows.Forms.ProgressBar();
			this.prbTotal = new System.Windows.Forms.ProgressBar();
			this.lblTotal = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lblFile
			// 
			this.lblFile.AutoSize = true;
			this.lblFile.Location = new System.Drawing.Point(12, 9);
			this.lblFile.Name = "lblFile";
			this.lblFile.Size = new System.Drawing.Size(58, 13);
			this.lblFile.TabIndex = 0;
			this.lblFile.Text = "update.cfg";
			// 
			// prbFile
			// 
			this.prbFile.Location = new System.Drawing.Point(15, 25);
			this.prbFile.Name = "prbFile";
			this.prbFile.Size = new System.Drawing.Size(390, 23);
			this.prbFile.TabIndex = 1;
			// 
			// prbTotal
			// 
			this.prbTotal.Location = new System.Drawing.Point(15, 67);
			this.prbTotal.Name = "prbTotal";
			this.prbTotal.Size = new System.Drawing.Size(390, 23);
			this.prbTotal.TabIndex = 3;
			// 
			// lblTotal
			// 
			this.lblTotal.AutoSize = true;
			this.lblTotal.Location = new System.Drawing.Point(12, 51);
			this.lblTotal.Name = "lblTotal";
			this.lblTotal.Size = new System.Drawing.Size(95, 13);
			this.lblTotal.TabIndex = 2;
			this.lblTotal.Text = "Общий прогресс:";
			// 
			// FormMain
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(421, 107);
			this.ControlBox = false;
			this.Controls.Add(this.prbTotal);
			this.Controls.Add(this.lblTotal);
			this.Controls.Add(this.prbFile);
			this.Controls.Add(this.lblFile);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormMain";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Обновление Тур1";
			this.Shown += new System.EventHandler(this.FormMain_Shown);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
