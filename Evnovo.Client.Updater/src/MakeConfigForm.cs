/*
 * Builds update.cfg for publishing. The form is filled from the existing update.cfg in the startup
 * folder and from a fresh listing of that folder, and the button writes the edited fields back.
 * Each file line pairs a name with a hash from Program.GetFileMD5Hash, the same call the updater
 * uses to compare local files.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Text;

namespace Evnovo.Client.Updater
{
	public class MakeConfigForm : Form
	{
		/// <summary>
		/// File names left out of the listing, held trimmed and lowercased.
		/// </summary>
		private List<string>	excludeFiles;

		private System.ComponentModel.IContainer components;

		private Button btnWriteConfig;
		private Label lblMainExe;
		private TextBox txtMainExe;
		private TextBox txtMainExeArgs;
		private Label lblMainExeArgs;
		private Label lblFiles;
		private TextBox txtFiles;
		private TextBox txtFilesToDelete;
		private Label lblFilesToDelete;

        public MakeConfigForm(List<string> excludeFiles)
		{
            InitializeComponent();

            this.excludeFiles = excludeFiles;

            // A null list becomes empty; otherwise the caller's own list is normalized in place so
            // the Contains test below matches lowercased names.
            if (this.excludeFiles == null)
				this.excludeFiles = new List<string>();
			else
				for (int i = 0; i < excludeFiles.Count; i++)
					this.excludeFiles[i] = this.excludeFiles[i].Trim().ToLower();

			// Считываем конфиг
			try
			{
				// A missing or unreadable config only shows a message; the fields then stay empty
				// and the file list is still built.
				UpdateConfig config = new UpdateConfig(File.ReadAllText(Path.Combine(Application.StartupPath, "update.cfg")));
				if (config.Executable == null)
					MessageBox.Show("Executable is not setted", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				txtMainExe.Text = config.Executable;
				txtMainExeArgs.Text = config.ExecutableArgs;
				txtFilesToDelete.Lines = config.FilesToDelete.ToArray();
			}
			catch (Exception e)
			{
				MessageBox.Show("Cannot load config.cfg:\r\n" + e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
            
			
			// Обновляем список файлов
			List<string>	files = new List<string>();

			// Only the top level of the startup folder is listed, and update.cfg itself is always
			// skipped.
			foreach (string fileName in Directory.GetFiles(Application.StartupPath))
			{
				if (!this.excludeFiles.Contains(Path.GetFileName(fileName).ToLower()) &&
					Path.GetFileName(fileName).ToLower() != "update.cfg")
				{
					string hash = Program.GetFileMD5Hash(fileName);
					// Each line is the file name, a space, then its hash.
					files.Add(Path.GetFileName(fileName) + " " + hash);
				}
			}

			txtFiles.Lines = files.ToArray();
		}

		private void btnWriteConfig_Click(object sender, EventArgs e)
		{
			try
			{
				// A main executable is required; without it nothing is written.
				if (string.IsNullOrWhiteSpace(txtMainExe.Text))
				{
					MessageBox.Show("Main exe is not setted", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				// Создаём конфиг
				StringBuilder sb = new StringBuilder();

				// Lines are written as Executable:, an optional ExecutableArgs:, one File: per
				// non-blank file line, then one Delete: per trimmed name; any existing update.cfg
				// is overwritten.
				sb.AppendLine("Executable:" + txtMainExe.Text);
				if (!string.IsNullOrEmpty(txtMainExeArgs.Text))
					sb.AppendLine("ExecutableArgs:" + txtMainExeArgs.Text);

				foreach (string s in txtFiles.Lines)
				{
					if (!string.IsNullOrWhiteSpace(s))
						sb.AppendLine("File:" + s);
				}

				foreach (string s in txtFilesToDelete.Lines)
				{
					if (!string.IsNullOrWhiteSpace(s))
						sb.AppendLine("Delete: " + s.Trim());
				}

				File.WriteAllText(Path.Combine(Application.StartupPath, "update.cfg"), sb.ToString());
				MessageBox.Show("Config is successfully writed", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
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
			this.btnWriteConfig = new System.Windows.Forms.Button();
			this.lblMainExe = new System.Windows.Forms.Label();
			this.txtMainExe = new System.Windows.Forms.TextBox();
			this.txtMainExeArgs = new System.Windows.Forms.TextBox();
			this.lblMainExeArgs = new System.Windows.Forms.Label();
			this.lblFiles = new System.Windows.Forms.Label();
			this.txtFiles = new System.Windows.Forms.TextBox();
			this.txtFilesToDelete = new System.Windows.Forms.TextBox();
			this.lblFilesToDelete = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// btnWriteConfig
			// 
			this.btnWriteConfig.Location = new System.Drawing.Point(459, 365);
			this.btnWriteConfig.Name = "btnWriteConfig";
			this.btnWriteConfig.Size = new System.Drawing.Size(75, 23);
			this.btnWriteConfig.TabIndex = 0;
			this.btnWriteConfig.Text = "Write config";
			this.btnWriteConfig.UseVisualStyleBackColor = true;
			this.btnWriteConfig.Click += new System.EventHandler(this.btnWriteConfig_Click);
			// 
			// lblMainExe
			// 
			this.lblMainExe.AutoSize = true;
			this.lblMainExe.Location = new System.Drawing.Point(12, 9);
			this.lblMainExe.Name = "lblMainExe";
			this.lblMainExe.Size = new System.Drawing.Size(53, 13);
			this.lblMainExe.TabIndex = 1;
			this.lblMainExe.Text = "Main exe:";
			// 
			// txtMainExe
			// 
			this.txtMainExe.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.txtMainExe.Location = new System.Drawing.Point(97, 6);
			this.txtMainExe.Name = "txtMainExe";
			this.txtMainExe.Size = new System.Drawing.Size(437, 20);
			this.txtMainExe.TabIndex = 2;
			// 
			// txtMainExeArgs
			// 
			this.txtMainExeArgs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.txtMainExeArgs.Location = new System.Drawing.Point(97, 32);
			this.txtMainExeArgs.Name = "txtMainExeArgs";
			this.txtMainExeArgs.Size = new System.Drawing.Size(437, 20);
			this.txtMainExeArgs.TabIndex = 4;
			// 
			// lblMainExeArgs
			// 
			this.lblMainExeArgs.AutoSize = true;
			this.lblMainExeArgs.Location = new System.Drawing.Point(12, 35);
			this.lblMainExeArgs.Name = "lblMainExeArgs";
			this.lblMainExeArgs.Size = new System.Drawing.Size(76, 13);
			this.lblMainExeArgs.TabIndex = 3;
			this.lblMainExeArgs.Text = "Main exe args:";
			// 
			// lblFiles
			// 
			this.lblFiles.AutoSize = true;
			this.lblFiles.Location = new System.Drawing.Point(12, 61);
			this.lblFiles.Name = "lblFiles";
			this.lblFiles.Size = new System.Drawing.Size(31, 13);
			this.lblFiles.TabIndex = 5;
			this.lblFiles.Text = "Files:";
			// 
			// txtFiles
			// 
			this.txtFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.txtFiles.Location = new System.Drawing.Point(12, 77);
			this.txtFiles.Multiline = true;
			this.txtFiles.Name = "txtFiles";
			this.txtFiles.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtFiles.Size = new System.Drawing.Size(522, 176);
			this.txtFiles.TabIndex = 6;
			this.txtFiles.WordWrap = false;
			// 
			// txtFilesToDelete
			// 
			this.txtFilesToDelete.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
			this.txtFilesToDelete.Location = new System.Drawing.Point(12, 272);
			this.txtFilesToDelete.Multiline = true;
			this.txtFilesToDelete.Name = "txtFilesToDelete";
			this.txtFilesToDelete.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtFilesToDelete.Size = new System.Drawing.Size(522, 87);
			this.txtFilesToDelete.TabIndex = 8;
			this.txtFilesToDelete.WordWrap = false;
			// 
			// lblFilesToDelete
			// 
			this.lblFilesToDelete.AutoSize = true;
			this.lblFilesToDelete.Location = new System.Drawing.Point(12, 256);
			this.lblFilesToDelete.Name = "lblFilesToDelete";
			this.lblFilesToDelete.Size = new System.Drawing.Size(75, 13);
			this.lblFilesToDelete.TabIndex = 7;
			this.lblFilesToDelete.Text = "Files to delete:";
			// 
			// MakeConfigForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(546, 399);
			this.Controls.Add(this.txtFilesToDelete);
			this.Controls.Add(this.lblFilesToDelete);
			this.Controls.Add(this.txtFiles);
			this.Controls.Add(this.lblFiles);
			this.Controls.Add(this.txtMainExeArgs);
			this.Controls.Add(this.lblMainExeArgs);
			this.Controls.Add(this.txtMainExe);
			this.Controls.Add(this.lblMainExe);
			this.Controls.Add(this.btnWriteConfig);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "MakeConfigForm";
			this.Text = "MakeConfigForm";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
