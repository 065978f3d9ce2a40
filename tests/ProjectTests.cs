/*
 * Checks three things in the project code. The first is the comma-separated summary that
 * OneDB.Databases builds from checked databases and their logs. The second is a round trip of
 * BBProject.PrData through XmlSerializer, in which the password must not appear as plain text yet
 * must come back intact. The third is that BBSettings stores a password in a form that differs
 * from what its property returns.
 */
using System.IO;
using System.Xml.Serialization;
using BulkBackup;
using Xunit;

namespace BulkBackup.Tests
{
	/// <summary>
	///	The backup list's summary and the project file's content
	/// </summary>
	public class ProjectTests
	{
		[Fact]
		public void DatabasesListsCheckedDatabasesAndTheirLogs()
		{
			OneDB one = new OneDB();
			one.DatabaseList.Add(new OneDatabase("Temp") { WithLog = true });
			// Temp has WithLog but not ToBackup, so the summary stays empty, because a log is
			// listed only for a checked database.
			Assert.Equal("", one.Databases);
			one.DatabaseList.Add(new OneDatabase("Sales") { ToBackup = true, WithLog = true });
			one.DatabaseList.Add(new OneDatabase("Stock") { ToBackup = true });
			Assert.Equal("Sales, Sales Log, Stock", one.Databases);
		}

		[Fact]
		public void ProjectDataComesBackFromItsFile()
		{
			BBProject.PrData data = new BBProject.PrData { OutputFolder = "/backups", DefaultExt = "dmp", IsOverwrite = false };
			OneDB login = new OneDB { Server = "db1", IsExpress = true, IsTrusted = false, User = "sa", Password = "secret" };
			login.DatabaseList.Add(new OneDatabase("Sales") { ToBackup = true, WithLog = true });
			login.DatabaseList.Add(new OneDatabase("Temp"));
			OneDB trusted = new OneDB { Server = "db2" };
			trusted.DatabaseList.Add(new OneDatabase("Stock") { ToBackup = true });
			data.dblist.Add(login);
			data.dblist.Add(trusted);

			XmlSerializer xmlgen = new XmlSerializer(typeof(BBProject.PrData));
			StringWriter sw = new StringWriter();
			xmlgen.Serialize(sw, data);
			Assert.DoesNotContain("secret", sw.ToString());
			BBProject.PrData back = (BBProject.PrData)xmlgen.Deserialize(new StringReader(sw.ToString()));

			// ServerName appends \SQLEXPRESS to Server when IsExpress is set, so db1 becomes
			// db1\SQLEXPRESS. The second OneDB never set IsTrusted, yet it is expected back as
			// true.
			Assert.Equal(new[] { "db1\\SQLEXPRESS", "db2" }, new[] { back.dblist[0].ServerName, back.dblist[1].ServerName });
			Assert.False(back.dblist[0].IsTrusted);
			Assert.Equal("sa", back.dblist[0].User);
			Assert.Equal("secret", back.dblist[0].Password);
			Assert.True(back.dblist[1].IsTrusted);
			Assert.Equal("Sales, Sales Log", back.dblist[0].Databases);
			// Unchecked Temp is still serialized. The list keeps both entries even though the
			// summary names only Sales.
			Assert.Equal(2, back.dblist[0].DatabaseList.Count);
			Assert.Equal("Stock", back.dblist[1].Databases);
			Assert.Equal("/backups", back.OutputFolder);
			Assert.Equal("dmp", back.DefaultExt);
			Assert.False(back.IsOverwrite);
		}

		[Fact]
		public void SettingsKeepThePasswordEncrypted()
		{
			BBSettings sett = new BBSettings();
			sett.sPassword = "secret";
			// The indexer gives the stored form, which must differ from the plain text that the
			// sPassword property returns.
			Assert.DoesNotContain("secret", (string)sett["sPassword"]);
			Assert.Equal("secret", sett.sPassword);
		}
	}
}
