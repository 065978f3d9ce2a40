using System.Data.SqlClient;

/// <summary>
/// Direct database work
/// </summary>

namespace BulkBackup
{
	/// <summary>
	///	Status of one backup
	/// </summary>
	class StatusLine
	{
		/// <summary>
		/// One row of the run console. Status is changed in place once the backup ends.
		/// </summary>
		public StatusLine(string serv, string db, string msg)
		{
			Server = serv;
			Database = db;
			Status = msg;
		}
		public string Server
		{
			get;
			set;
		}
		public string Database
		{
			get;
			set;
		}
		public string Status
		{
			get;
			set;
		}

	}

}
