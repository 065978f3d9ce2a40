/*
 * Drives a three-page wizard whose last page shows a console of backup status lines. Server
 * connection details and checked databases are gathered into the project's server list, with the
 * output folder, file extension and overwrite option kept alongside. The constructor restores
 * window geometry, credentials and the last project from user settings, and closing writes them
 * all back. Run copies the options into the project and hands the work to a BackgroundWorker. Its
 * Exec loop connects to each server in turn and backs up the checked databases, while progress
 * reports add or update rows in the console collection.
 */
using System;
using System.IO;
using System.Windows;
using System.Reflection;
using System.Windows.Input;
using System.Data.SqlClient;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using Microsoft.VisualBasic.ApplicationServices;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace BulkBackup
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>

	public partial class MainWindow : Window
	{
		/// <summary>
		///	Standard colors for tabs and text
		/// </summary>
	    public static SolidColorBrush
	    BlackBg = new SolidColorBrush(Color.FromRgb(41, 57, 85)),
	    WhiteFor = new SolidColorBrush(Colors.White),
	    MenuBg = new SolidColorBrush(Color.FromRgb(173, 185, 205));

		/// <summary>
		///	Html help file for the application
		/// </summary>
	    private string sHelpFile;
	    /// <summary>
	    ///	Application name and file path
	    /// </summary>
		public AssemblyInfo asmb;
	    /// <summary>
	    ///	Current user settings class instance
	    /// </summary>
	    private BBSettings sett;
	    /// <summary>
	    ///	Current project instance
	    /// </summary>
	    private BBProject proj = new BBProject();
	    /// <summary>
	    ///	Background worker's instance
	    /// </summary>
	    private BackgroundWorker bgw = new BackgroundWorker();
	    /// <summary>
	    ///	Database to be backed up instance
	    /// </summary>
	    private ServerConnection db = new ServerConnection();
	    /// <summary>
	    ///	Databases on the current server collection - bound to the checked list
	    /// </summary>
	    private ObservableCollection<OneDatabase> dbs = new ObservableCollection<OneDatabase>();
	    /// <summary>
	    ///	Backups of databases colection - bound to the console list
	    /// </summary>
	    private ObservableCollection<StatusLine> state = new ObservableCollection<StatusLine>();

		/// <summary>
		///	Create the window instance with current settings
		/// </summary>
	    public MainWindow()
	    {
			// Must run before any named control such as txtServer is touched below, since it
			// builds them from the XAML.
			InitializeComponent();
			this.Background = BlackBg;
			//.......................
			DataContext = this;	// enough to update both need
			//.......................
			asmb = new AssemblyInfo(System.Reflection.Assembly.GetEntryAssembly());
			// Settings keep their attribute defaults until first saved, so the -1 defaults of
			// mwLeft and mwTop mark a window position that was never stored.
			sett = new BBSettings();
			// The help file is looked for in the entry assembly's folder.
			sHelpFile = System.IO.Path.Combine(asmb.DirectoryPath, "BulkBackup.chm");
			//.......................
			Width = sett.mwWidth;
			Height = sett.mwHeight;
			// With no saved position the window is placed at an eighth of the screen width and
			// made three quarters wide, overriding the saved width; on a 1920-pixel screen Left is
			// 240 and Width 1440.
			if (sett.mwLeft < 0)
			{
				Left = System.Windows.SystemParameters.PrimaryScreenWidth/8;
				Width = 6*(System.Windows.SystemParameters.PrimaryScreenWidth/8);
			}
			else
				Left = sett.mwLeft;
			// Same for height: on a 1080-pixel screen Top is 135 and Height is 1080 - 2*135 = 810.
			if (sett.mwTop < 0)
			{
				Top = System.Windows.SystemParameters.PrimaryScreenHeight/8;
				Height = System.Windows.SystemParameters.PrimaryScreenHeight-2*(System.Windows.SystemParameters.PrimaryScreenHeight/8);
			}
			else
				Top = sett.mwTop;
			//.......................
			txtServer.Text = sett.sServer;
			bExpress.IsChecked = sett.IsExpress;
			bTrusted.IsChecked = sett.IsTrusted;
			// Stored credentials are only shown when Windows authentication is off; sPassword is
			// decrypted by the settings getter.
			if (!sett.IsTrusted)
			{
				txtUser.Text = sett.sUser;
				txtPassword.Password = sett.sPassword;
			}
	        // The length test keeps Load from being called with an empty path; a failed load
	        // leaves the fresh empty project in place and the option fields untouched.
	        if (sett.sProjectFile.Length > 0 && proj.Load(sett.sProjectFile))
	        {
		        // The list is only bound when it has something to select; AddDb binds it
		        // otherwise.
		        if (proj.data.dblist.Count > 0)
		        {
		        	DatabaseList.ItemsSource = proj.data.dblist;
				    DatabaseList.SelectedIndex = 0;
				}
		        OutputFolder.Text = proj.data.OutputFolder;
		        DefExt.Text = proj.data.DefaultExt;
		        OverwriteDb.IsChecked = proj.data.IsOverwrite;
	        }
	        //.............
	        OnTrusted(this, null);
	        //.............
	        Closing += new CancelEventHandler(CloseMainWindow);
	        //.............
	        bgw.WorkerReportsProgress = true;
	        // Cancellation must be enabled, or the CancelAsync call on closing would throw.
	        bgw.WorkerSupportsCancellation = true;
	        // Exec runs on a pool thread; the completed and progress handlers are raised on the UI
	        // thread because the worker is started from it, so they may touch controls.
	        bgw.DoWork += new DoWorkEventHandler(Exec);
	        bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(DoRunComplete);
	        bgw.ProgressChanged += new ProgressChangedEventHandler(DoRunProgress);

	    }

		/// <summary>
		///	All backups have finished
		/// </summary>
	    private void DoRunComplete(object sender, RunWorkerCompletedEventArgs e)
	    {
	        // Undoes the lock-out set by DoRun, whether the run finished, stopped after a
	        // connection failure or threw.
	        bBack.IsEnabled = true;
	        bNext.IsEnabled = true;
	        bRun.IsEnabled = true;
	        MainTab.IsEnabled = true;
	        Cursor = Cursors.Arrow;
	    }

		/// <summary>
		///	Some database backup is finished - visual information
		/// </summary>
	    private void DoRunProgress(object sender, ProgressChangedEventArgs e)
	    {
	        // StatusLine raises no change notifications, so the source is detached and reattached
	        // to make the console redraw an edited Status.
	        ExConsole.ItemsSource = null;
	        StatusLine cur = e.UserState as StatusLine;
	        // Percentage 1 marks a new row; anything else copies the Status onto the last row,
	        // which is the row the same DoBackup call added.
	        if (e.ProgressPercentage == 1)
		        state.Add(cur);
	        else
		        state[state.Count-1].Status = cur.Status;
	        ExConsole.ItemsSource = state;
	    }
        /// <summary>
		///	Create database info instance
        /// </summary>
	    private OneDB MakeDbInfo()
	    {
	        // Warns and returns null when no server is given; callers treat null as nothing to do.
	        if (txtServer.Text.Length == 0)
	        {
	            MessageBox.Show("The server name must be entered.\n" +
	                "Please use '.' or '(local)' for local server.", "Could not add database",
	                MessageBoxButton.OK, MessageBoxImage.Hand);
	            return(null);
	        }
	        OneDB ret = new OneDB();
	        ret.Server = txtServer.Text;
	        ret.User = txtUser.Text;
	        ret.Password = txtPassword.Password;
	        ret.IsTrusted = bTrusted.IsChecked.GetValueOrDefault() == true;
	        ret.IsExpress = bExpress.IsChecked.GetValueOrDefault() == true;
	        // OneDatabase items are added by reference, so the new OneDB shares them with dbs and
	        // later edits to one show in the other.
	        foreach(OneDatabase odb in dbs)
		        ret.DatabaseList.Add(odb);
	        return(ret);
	    }

		/// <summary>
		///	Send an email
		/// </summary>
	    private void ClickEmail(object sender, EventArgs e)
	    {
	        // Opens the system's default mail handler with a prefilled subject through a mailto
	        // URI.
	        System.Diagnostics.Process
	        .Start("mailto:support@vendor.example?Subject=RENLABEX BulkBackup Utility");
	    }
		/// <summary>
		///	Go to the site in a browser
		/// </summary>
	    private void ClickSite(object sender, EventArgs e)
	    {
	        System.Diagnostics.Process.Start("http://www.vendor.example");
	    }
	    /// <summary>
	    ///	Same as MakeDbInfo + add: button on first tab
	    /// </summary>
	    private void AddDb(object sender, EventArgs e)
	    {
	        OneDB cur = MakeDbInfo();
	        if (cur == null)
		        return;
	        // Databases is empty exactly when no item in the list has ToBackup set, so it doubles
	        // as the test for a checked item.
	        if (cur.Databases.Length == 0) // no databases checked
	        {
	            MessageBox.Show("At least one item must be checked in the database list",
	            	"Add Database", MessageBoxButton.OK, MessageBoxImage.Exclamation);
	        }
	        else
	        {
	            proj.data.dblist.Add(cur);
	            DatabaseList.ItemsSource = proj.data.dblist;
	            // Selecting the new last entry makes it the current server.
	            DatabaseList.SelectedIndex = proj.data.dblist.Count - 1;
	        }
	    }
	    /// <summary>
	    ///	Same as MakeDbInfo + update of the selected item: button on first tab
	    /// </summary>
	    private void UpdateDb(object sender, EventArgs e)
	    {
	        // The upper bound guards against a selection that no longer matches the list.
	        if (DatabaseList.SelectedIndex == -1 
	        	|| DatabaseList.SelectedIndex >= proj.data.dblist.Count)
	        {
	            MessageBox.Show("There are no selected items to modify.", "Update",
	               MessageBoxButton.OK, MessageBoxImage.Asterisk);
	            return;
	        }
	        OneDB cur = MakeDbInfo();
	        if (cur != null)
	        {
	            // Replacing the element whole keeps its list position; the old OneDB is dropped.
	            proj.data.dblist[DatabaseList.SelectedIndex] = cur;
	            DatabaseList.ItemsSource = proj.data.dblist;
	        }
	    }
	    /// <summary>
	    ///	Probably the only non-adding operation at the backups list
	    /// </summary>
	    private void DropDb(object sender, EventArgs e)
	    {
	        if (DatabaseList.SelectedItems.Count == 0)
	        {
	            MessageBox.Show("There are no selected items to drop.", "Drop",
	               MessageBoxButton.OK, MessageBoxImage.Asterisk);
	            return;
	        }
	        // Only the item at SelectedIndex, the first selected, is removed even when several are
	        // selected.
	        if (DatabaseList.SelectedIndex < proj.data.dblist.Count)
	        {
	            proj.data.dblist.RemoveAt(DatabaseList.SelectedIndex);
	            DatabaseList.ItemsSource = proj.data.dblist;
	        }
	    }
	    /// <summary>
	    ///	Force connection to the server
	    /// </summary>
	    private void DoConnect(object sender, EventArgs e)
	    {
	        // Disconnect is reached on every path, including a null MakeDbInfo and a failed
	        // Connect.
	        OneDB cur = MakeDbInfo();
	        Cursor = Cursors.Wait;
	        if (cur != null)
	        {
	            if (db.Connect(cur))
	            {
	                // LoadDbList takes dbs by ref and may replace it, so the checked list is bound
	                // to dbs afterwards.
	                db.LoadDbList(ref dbs);
	                OneDbList.ItemsSource = dbs;
	            }
	            else
	                db.ShowConnectError();
	        }
	        db.Disconnect();
	        Cursor = Cursors.Arrow;
	    }

		/// <summary>
		///	UserScopedSettings, Project file and window coordinates on the screen - save
		/// </summary>
	    protected void CloseMainWindow(object Sender, CancelEventArgs e)
	    {
	    	// Only requests a stop; the window goes on closing and saving without waiting for the
	    	// worker.
	    	bgw.CancelAsync();
			// With no remembered project, the default file under the user's application data
			// folder is used, its folder created if missing.
			if (sett.sProjectFile.Length == 0)
				sett.sProjectFile = BBProject.DefaultProjectFile();
			//....................
			proj.data.OutputFolder = OutputFolder.Text;
			proj.data.DefaultExt = DefExt.Text;
			proj.data.IsOverwrite = OverwriteDb.IsChecked.GetValueOrDefault() == true;
			proj.Save(sett.sProjectFile);
			//....................
			sett.mwWidth = this.Width;
			sett.mwHeight = this.Height;
			sett.mwLeft = Left;
			sett.mwTop = Top;
			sett.sServer = txtServer.Text;
			sett.sUser = txtUser.Text;
			// The setter encrypts for the current Windows user before the value reaches the
			// settings store.
			sett.sPassword = txtPassword.Password;
			sett.IsExpress = bExpress.IsChecked.GetValueOrDefault() == true;
			sett.IsTrusted = bTrusted.IsChecked.GetValueOrDefault() == true;
			sett.Save();
	    }
	    /// <summary>
	    ///	Server (scacked list) changed - use it
	    /// </summary>
	    private void ServerChanged(object sender, EventArgs e)
	    {
	        // Loads the selected server's fields into the editing controls; an index of -1 or past
	        // the end leaves them unchanged.
	        int cur = DatabaseList.SelectedIndex;
	        if (cur >= 0 && cur < proj.data.dblist.Count)
	        {
		        OneDB odb = proj.data.dblist[cur];
		        // dbs becomes a copy of the list, so adding or removing items in dbs does not
		        // change the project's list, though the OneDatabase items are shared.
		        OneDbList.ItemsSource = dbs = new ObservableCollection<OneDatabase>(odb.DatabaseList);
		        txtServer.Text = odb.Server;
		        txtUser.Text = odb.User;
	            bTrusted.IsChecked = odb.IsTrusted;
	            // For a trusted server the password box keeps whatever it held before.
	            if (!odb.IsTrusted)
	            {
		            txtPassword.Password = odb.Password;
				}
			    bExpress.IsChecked = odb.IsExpress;
	            // Refreshes which credential fields are enabled after bTrusted changed.
	            OnTrusted(this, null);
	        }
	    }

		/// <summary>
		///	Change first and next buttons visibility, depending on the page
		/// </summary>
	    private void PageChanged(object sender, EventArgs e)
	    {
	        // Pages are indexed 0 to 2: Back hides on the first page, Next on the last.
	        bBack.Visibility = (MainTab.SelectedIndex > 0) ?
	            Visibility.Visible : Visibility.Hidden;
	        bNext.Visibility = (MainTab.SelectedIndex < 2) ?
	            Visibility.Visible : Visibility.Hidden;
	    }
		/// <summary>
		///	Next button
		/// </summary>
	    private void DoNext(object sender, EventArgs e)
	    {
	        // The warning does not block; the page still advances.
	        if (MainTab.SelectedIndex == 0 && proj.data.dblist.Count == 0)
	        {
	            MessageBox.Show("You have empty database list. Please add at least one server.",
	               "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
	        }
			if (MainTab.SelectedIndex < 2)
				MainTab.SelectedIndex++;
	    }
		/// <summary>
		///	Back button
		/// </summary>
	    private void DoBack(object sender, EventArgs e)
	    {
	        if (MainTab.SelectedIndex > 0)
	            MainTab.SelectedIndex--;
	    }
		/// <summary>
		///	Run(Execute) button
		/// </summary>
	    private void DoRun(object sender, EventArgs e)
	    {
	        // The console page is shown and cleared before validation, so an early return leaves
	        // it empty.
	        MainTab.SelectedIndex = 2;
	        state.Clear();
	        //.........................
	        if (proj.data.dblist.Count == 0)
	        {
	            MessageBox.Show("There are no databases defined to backup.",
	               "Execution", MessageBoxButton.OK, MessageBoxImage.Hand);
	            return;
	        }
	        if (OutputFolder.Text.Length == 0)
	        {
	            MessageBox.Show("The destination directory is not specified.",
	               "Execution", MessageBoxButton.OK, MessageBoxImage.Hand);
	            return;
	        }
	        // Exec reads proj.data from the worker thread, so the options are copied in here
	        // before it starts rather than read from controls there.
	        proj.data.OutputFolder = OutputFolder.Text;
	        proj.data.DefaultExt = DefExt.Text;
	        proj.data.IsOverwrite = OverwriteDb.IsChecked.GetValueOrDefault() == true;
	        // These stay disabled until DoRunComplete enables them again.
	        bBack.IsEnabled = false;
	        bNext.IsEnabled = false;
	        bRun.IsEnabled = false;
	        MainTab.IsEnabled = false;
	        Cursor = Cursors.Wait;
	        //.........................
	        bgw.RunWorkerAsync(proj);
	    }
		/// <summary>
		///	Execution (backups) background process
		/// </summary>
	    private void Exec(object sender, DoWorkEventArgs e)
	    {
	        // Servers are handled in list order; only databases with ToBackup set are backed up,
	        // and a log backup runs only after its data backup succeeded.
	        foreach(OneDB one in proj.data.dblist)
	        {
	            if (db.Connect(one))
	            {
		            foreach(OneDatabase oned in one.DatabaseList)
		            {
		                if (oned.ToBackup)
		                {
		                    if (DoBackup(one, oned, false) && oned.WithLog)
		                        DoBackup(one, oned, true);
		                }
		            }
		            db.Disconnect();
	            }
	            else
	            {
					// A failed connection ends the whole run: later servers are not tried, and the
					// console gets a Connection Failed row with an empty database name.
					db.ShowConnectError();
					ReportProgress(new StatusLine(one.ServerName, "", "Connection Failed"), true);
	                return;
	            }
	        }
	        e.Cancel = true;
	    }
	    private bool DoBackup(OneDB server, OneDatabase onedb, bool log)
	    {
	        // The row reads, for example, server .\SQLEXPRESS, database Sales Log, status
	        // Backup... until the result replaces the status with Done or Failed plus the
	        // exception message.
	        StatusLine cur = new StatusLine(server.ServerName, onedb.Name + (log ? " Log" : ""), "Backup...");
	        ReportProgress(cur, true);
	        bool ok = db.Backup(onedb, proj.data.OutputFolder, proj.data.DefaultExt, proj.data.IsOverwrite, log);
	        cur.Status = (ok) ? "Done" : "Failed: " + db.lastEx.Message;
	        ReportProgress(cur, false);
	        return (ok);
	    }
	    private void ReportProgress(StatusLine line, bool IsNew)
	    {
	        // Maps IsNew to percentage 1 or 0, the code DoRunProgress uses to add or update a row.
	        bgw.ReportProgress((IsNew) ? 1 : 0, line);
	    }

	    private void OnTrusted(object sender, EventArgs e)
	    {
	        // An unchecked or indeterminate bTrusted enables the user and password fields and
	        // their labels; a checked one disables all four.
	        txtUser.IsEnabled = !bTrusted.IsChecked.GetValueOrDefault();
	        txtPassword.IsEnabled = !bTrusted.IsChecked.GetValueOrDefault();
	        lUser.IsEnabled = !bTrusted.IsChecked.GetValueOrDefault();
	        lPassword.IsEnabled = !bTrusted.IsChecked.GetValueOrDefault();
	    }

		/// <summary>
		///	Browse for backups target directory
		/// </summary>
	    private void BrowseOutputFolder(object sender, EventArgs e)
	    {
	    	// Starts empty and is only written back on OK, so cancelling keeps the folder field as
	    	// it was.
	    	string cur = "";
			if (GetFolder.FolderBrowser(ref cur))
				OutputFolder.Text = cur;
	    }

		/// <summary>
		///	Help file opening
		/// </summary>
	    protected void OnHelp(object sender, EventArgs e)
	    {
	        // Opens the index.html topic of the compiled help file.
	        System.Windows.Forms.Help.ShowHelp(null, sHelpFile, "index.html");
	    }
	}
}
