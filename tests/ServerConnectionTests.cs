/*
 * Runs ServerConnection over a loopback TCP connection against the stub SQL server. Each test gets
 * fresh temporary data and output folders, with the data folder seeded with Sales (data and log)
 * and Stock (data only), and a server that accepts the user backup with the password p@ss. The
 * tests cover listing databases, a rejected login, backing up a database and its log, overwrite
 * versus append, and an unknown database. Dispose disconnects before stopping the server, then
 * deletes both folders.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using BulkBackup;
using Stubs;
using Xunit;

namespace BulkBackup.Tests
{
	/// <summary>
	///	Connect and Run through ServerConnection, as MainWindow calls it, against the SQL Server stand-in
	/// </summary>
	public class ServerConnectionTests : IDisposable
	{
		readonly string data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		readonly string output = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		/// <summary>
		/// The stub copies these bytes into backup files, so the output files can be compared
		/// against them byte for byte.
		/// </summary>
		readonly byte[] mdf = { 1, 2, 3 }, ldf = { 4, 5 };
		readonly SqlServer server;
		readonly ServerConnection db = new ServerConnection();

		public ServerConnectionTests()
		{
			File.WriteAllBytes(Path.Combine(data, "Sales.mdf"), mdf);
			File.WriteAllBytes(Path.Combine(data, "Sales_log.ldf"), ldf);
			File.WriteAllBytes(Path.Combine(data, "Stock.mdf"), mdf);
			server = new SqlServer(data, "backup", "p@ss");
		}

		public void Dispose()
		{
			db.Disconnect();
			server.Dispose();
			Directory.Delete(data, true);
			Directory.Delete(output, true);
		}

		OneDB Server(string password)
		{
			// The stub's port follows a comma, which is the host,port form of a SQL Server data
			// source.
			return new OneDB { Server = "127.0.0.1," + server.Port, IsTrusted = false, User = "backup", Password = password };
		}

		[Fact]
		public void ConnectListsTheServersDatabases()
		{
			ObservableCollection<OneDatabase> list = new ObservableCollection<OneDatabase>();
			Assert.True(db.Connect(Server("p@ss")));
			Assert.True(db.LoadDbList(ref list));
			Assert.Equal(new[] { "Sales", "Stock" }, list.Select(odb => odb.Name));
			Assert.All(list, odb => Assert.False(odb.ToBackup || odb.WithLog));
		}

		[Fact]
		public void WrongPasswordFailsToConnect()
		{
			ObservableCollection<OneDatabase> list = new ObservableCollection<OneDatabase> { new OneDatabase("Old") };
			Assert.False(db.Connect(Server("wrong")));
			Assert.Contains("Login failed for user", db.lastEx.Message);
			// After a failed Connect, LoadDbList returns false and empties the list passed in, so
			// the old entry must be gone.
			Assert.False(db.LoadDbList(ref list));
			Assert.Empty(list);
		}

		[Fact]
		public void RunBacksUpTheDatabaseAndItsLog()
		{
			Assert.True(db.Connect(Server("p@ss")));
			Assert.True(db.Backup(new OneDatabase("Sales"), output, "bak", true, false));
			Assert.True(db.Backup(new OneDatabase("Sales"), output, "bak", true, true));
			Assert.Equal(mdf, File.ReadAllBytes(Path.Combine(output, "Sales.bak")));
			// The log backup is named after the database with Log appended, so Sales gives
			// SalesLog.bak.
			Assert.Equal(ldf, File.ReadAllBytes(Path.Combine(output, "SalesLog.bak")));
		}

		[Fact]
		public void OverwriteReplacesTheFileElseTheBackupIsAppended()
		{
			string file = Path.Combine(output, "Stock.bak");
			Assert.True(db.Connect(Server("p@ss")));
			Assert.True(db.Backup(new OneDatabase("Stock"), output, "bak", false, false));
			Assert.True(db.Backup(new OneDatabase("Stock"), output, "bak", false, false));
			// With overwrite off, each backup is appended by the stub, so two backups of the
			// three-byte Stock.mdf give six bytes. With overwrite on, a single copy is left.
			Assert.Equal(new byte[] { 1, 2, 3, 1, 2, 3 }, File.ReadAllBytes(file));
			Assert.True(db.Backup(new OneDatabase("Stock"), output, "bak", true, false));
			Assert.Equal(mdf, File.ReadAllBytes(file));
		}

		[Fact]
		public void UnknownDatabaseFailsWithTheServersError()
		{
			Assert.True(db.Connect(Server("p@ss")));
			// No Missing.mdf exists, so the stub answers with error 911 naming the database. That
			// error must reach lastEx as a SqlException.
			Assert.False(db.Backup(new OneDatabase("Missing"), output, "bak", true, false));
			Assert.IsType<SqlException>(db.lastEx);
			Assert.Contains("Missing", db.lastEx.Message);
		}
	}
}
