using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.IO;
using System.Windows;

namespace BulkBackup
{
	/// <summary>
	///	The database to be backed up on the current server
	/// </summary>
	public class OneDatabase
	{
		/// <summary>
		///	New instance is unchecked by default
		/// </summary>
		public OneDatabase()
		{
    		// Both flags start false, so a database listed from a server is not backed up until
    		// the user checks it.
    		ToBackup = WithLog = false;
		}
		/// <summary>
		///	New instance is unchecked by default
		/// </summary>
		public OneDatabase(string name)
		{
    		ToBackup = WithLog = false;
    		Name = name;
		}
		/// <summary>
		///	Should be checked for execution
		/// </summary>
		public bool ToBackup
		{
		    get;
		    set;
		}
		/// <summary>
		///	Create simple (non-log) and log backups
		/// </summary>
		public bool WithLog
		{
		    get;
		    set;
		}
		/// <summary>
		///	Database name
		/// </summary>
		public string Name
		{
		    get;
		    set;
		}

	}
	/// <summary>
	///	One of the servers: connect info and list of databases
	/// </summary>
	public class OneDB
	{
	    /// <summary>
	    /// Public field so that XmlSerializer writes the database list with the project. Items keep
	    /// their order.
	    /// </summary>
	    public ObservableCollection<OneDatabase> DatabaseList = new ObservableCollection<OneDatabase>();
	    
		public OneDB()
		{
		    // Defaults are the local server, Windows authentication and an empty login and
		    // password.
		    Server = ".";
		    IsExpress = false;
		    Active = true;
		    IsTrusted = true;
		    User = Password = "";
		}
		/// <summary>
		///	Not used
		/// </summary>
		public bool Active
		{
		    get;
		    set;
		}
		/// <summary>
		///	Server or host name (.\sqlexpress etc.)
		/// </summary>
		public string Server
		{
		    get;
		    set;
		}
		/// <summary>
		///	True - Express database
		/// </summary>
		public bool IsExpress
		{
		    get;
		    set;
		}
		/// <summary>
		///	True - use Windows NT authentication
		/// </summary>
		public bool IsTrusted
		{
		    get;
		    set;
		}
		/// <summary>
		///	Login
		/// </summary>
		public string User
		{
		    get;
		    set;
		}
		/// <summary>
		///	Password
		/// </summary>
		[XmlIgnore]
		public string Password
		{
		    get;
		    set;
		}
		/// <summary>
		///	Password as the project file keeps it, encrypted for the current Windows user
		/// </summary>
		[XmlElement("Password")]
		public string StoredPassword
		{
		    // Password is [XmlIgnore], so only this encrypted form reaches the project file. The
		    // setter runs while the file is read; a value that cannot be decrypted is kept as it
		    // is (see Unprotect).
		    get { return(BBSettings.Protect(Password)); }
		    set { Password = BBSettings.Unprotect(value); }
		}
		/// <summary>
		///	Not used. ToBackup in OneDatabase is used
		/// </summary>
		public bool ToBackup
		{
		    get;
		    set;
		}
		public string ServerName
		{
			get
			{
				// Server "." with IsExpress set gives ".\SQLEXPRESS". Without it, the result is
				// just ".".
				return (Server + (IsExpress ? "\\SQLEXPRESS" : ""));
			}
		}
		public string UserName
		{
			get
			{
				if (!IsTrusted)
					return(User);
				// With Windows authentication no login is used, so the current Windows account
				// name is shown in angle brackets.
				return("<" + Environment.UserName + ">");
			}
		}
		public string Databases
		{
			get
			{
				// Lists checked databases separated by commas, and a database with log appears
				// twice: "Sales, Sales Log, HR". The result is empty when nothing is checked, and
				// AddDb relies on that.
				string ret = "";
				foreach(OneDatabase odb in DatabaseList)
				{
					if (odb.ToBackup)
					{
						if (ret.Length > 0)
							ret += ", ";
						ret += odb.Name;
						if (odb.WithLog)
						{
							ret += ", ";
							ret += odb.Name;
							ret += " Log";
						}
					}
				}
				return(ret);
			}
		}

	}
	/// <summary>
	///	Class to maintain project with list of databases on every server
	/// </summary>
	public class BBProject
	{
	    /// <summary>
	    /// Everything written to the project file. XmlSerializer handles the whole class, so its
	    /// members must stay public and read/write.
	    /// </summary>
	    public class PrData
	    {
	        public ObservableCollection<OneDB> dblist = new ObservableCollection<OneDB>();
	        public string OutputFolder = "";
	        /// <summary>
	        ///	Extension of the backup files
	        /// </summary>
	        public string DefaultExt = "bak";
	        public bool IsOverwrite = true;
	    }
	    public PrData data = new PrData();

		/// <summary>
		///	Returns the default project file name
		/// </summary>
		public static string DefaultProjectFile()
		{
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			folder = System.IO.Path.Combine(folder, "RENLABEX Bulk Backup");
			// The folder is created here so that a later Save into it does not fail.
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);
			return(System.IO.Path.Combine(folder, "project.bb"));
		}

		protected XmlSerializer xmlgen;
		/// <summary>
		///	Read project file. Return true if successful
		/// </summary>
		public bool Load(string sFileName)
		{
			// A missing file is the normal first-run case, so no message is shown.
			if (!File.Exists(sFileName)) // no file at all
				return(false);
			StreamReader sr = null;
			try
			{
				// Built once and shared by Load and Save.
				if (xmlgen == null)
					xmlgen = new XmlSerializer(typeof(PrData));
				sr = new StreamReader(sFileName);
				// data is replaced only when deserializing succeeds. On failure the previous
				// project stays.
				data = (PrData)xmlgen.Deserialize(sr);
				sr.Close();
			}
			catch (Exception E)
			{
				if (sr != null)
					sr.Close();
				MessageBox.Show(E.ToString(), E.Message);
				return(false);
			}
			return(true);
		}
		/// <summary>
		///	Save project file. Return true if successful
		/// </summary>
		public bool Save(string sFileName)
		{
			StreamWriter sw = null;
			try
			{
				if (xmlgen == null)
					xmlgen = new XmlSerializer(typeof(PrData));
				sw = new StreamWriter(sFileName);
				xmlgen.Serialize(sw, data);
				sw.Close();
			}
			catch (Exception E)
			{
				if (sw != null)
					sw.Close();
				// A partly written file is removed so the next Load does not meet broken XML. The
				// earlier content is already gone, because StreamWriter truncated the file.
				if (File.Exists(sFileName))
				    File.Delete(sFileName);
				MessageBox.Show(E.ToString(), E.Message);
				return(false);
			}
			return(true);
		}
	}
}
