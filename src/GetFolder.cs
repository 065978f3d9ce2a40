/*
 * Shows a folder picker and, only when the user confirms with OK, writes the chosen path into the
 * ref argument and returns true.
 */
using System.IO;
using System.Windows.Forms;

namespace BulkBackup
{
	class GetFolder
	{
		public static bool FolderBrowser(ref string path)
		{
			bool ret = false;
			FolderBrowserDialog dialog = new FolderBrowserDialog();
			dialog.Description = "Output Directory for Backup Files";
			dialog.ShowNewFolderButton = false;
			if (dialog.ShowDialog() == DialogResult.OK)
			{
				path = dialog.SelectedPath;
				ret = true;
			}
			return (ret);
		}
	}
}
