/*
 * Starts the updater's Windows Forms UI. When the first argument is "makeconfig", it shows the
 * config form and hands it the remaining arguments; otherwise it shows the main form. Main keeps
 * all arguments so that later name=value lookups and MD5 checks can use them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Evnovo.Client.Updater
{
	static class Program
	{
		/// <summary>
		/// Set by Main before any form runs, so GetArgumentValue must not be called earlier.
		/// </summary>
		public static string[]	StartupArgs;

		[STAThread]
		static void Main(string[] args)
		{
			StartupArgs = args;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			if (args.Length > 0 && args[0] == "makeconfig")
				Application.Run(new MakeConfigForm(new List<string>(args).GetRange(1, args.Length - 1)));
			else
				Application.Run(new FormMain());
		}

		// Value of an argument written name=value
		public static string GetArgumentValue(string name, string defaultValue)
		{
			// The first match wins, and the value keeps any later '=': for name "a", "a=1=2" gives
			// "1=2".
			foreach (string arg in StartupArgs)
				if (arg.StartsWith(name + "="))
					return arg.Substring(name.Length + 1);
			return defaultValue;
		}

		// MD5 of the file as hex digits without separators
		public static string GetFileMD5Hash(string path)
		{
			// Reads the whole file into memory and gives 32 uppercase hex digits.
			using (MD5 md5 = MD5.Create())
				return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
		}
	}
}
