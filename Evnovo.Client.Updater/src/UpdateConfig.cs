/*
 * Parses update.cfg text: each line is cut at its first colon into a trimmed key and value. Lines
 * without a colon and unknown keys are skipped, Executable and ExecutableArgs keep their last
 * value, and File and Delete lines append in order.
 */
using System;
using System.Collections.Generic;

namespace Evnovo.Client.Updater
{
	// update.cfg: one Key:value line each, as MakeConfigForm writes it
	public class UpdateConfig
	{
		public string			Executable;
		public string			ExecutableArgs;
		public List<UpdateFile>	Files = new List<UpdateFile>();
		public List<string>		FilesToDelete = new List<string>();

		public UpdateConfig(string text)
		{
			foreach (string line in text.Split(new char[] { '\r', '\n' }))
			{
				int colon = line.IndexOf(':');
				if (colon < 0)
					continue;

				string value = line.Substring(colon + 1).Trim();
				switch (line.Substring(0, colon).Trim())
				{
					case "Executable":
						Executable = value;
						break;
					case "ExecutableArgs":
						ExecutableArgs = value;
						break;
					case "File":
						// The hash stands after the last space
						int space = value.LastIndexOf(' ');
						// For "my file.dll  ABC" the name is "my file.dll" and the hash is "ABC";
						// the value needs a space to be split.
						Files.Add(new UpdateFile(value.Substring(0, space).Trim(), value.Substring(space + 1)));
						break;
					case "Delete":
						FilesToDelete.Add(value);
						break;
				}
			}
		}
	}
}
