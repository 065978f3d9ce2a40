using System.IO;
using System.Windows.Forms;

namespace BulkBackup
{
	class GetFolder
	{
		public static bool FolderBrowser(ref string path)
		{
			bool ret = false;
			FolderBrowserDialog File = new FolderBrowserDialog();
			File.Description = "Output Directory for Backup Files";
			File.ShowNewFolderButton = false;
			if (File.ShowDialog() == DialogResult.OK)
			{
				path = File.SelectedPath;
				ret = true;
			}
			return (ret);
		}
	}
}
