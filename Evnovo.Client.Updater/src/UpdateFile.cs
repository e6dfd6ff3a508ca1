/*
 * Holds one listed update file: its relative name and hash text.
 */
namespace Evnovo.Client.Updater
{
	public class UpdateFile
	{
		public string	Name;
		public string	Hash;

		public UpdateFile(string name, string hash)
		{
			Name = name;
			Hash = hash;
		}
	}
}
