// Stand-in for Microsoft SQL Server, used by the tests only. It speaks the part of TDS 7.4 (no
// encryption) that Mono's System.Data.SqlClient uses for ServerConnection: login, sp_helpdb, use, the dump
// device procedures and BACKUP. Each NAME.mdf in the data folder is database NAME, NAME_log.ldf
// its log; a backup appends that file to the device's file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
	/// <summary>
	///	SQL Server stand-in on 127.0.0.1, a background thread for each connection
	/// </summary>
	public class SqlServer : IDisposable
	{
		/// <summary>
		/// Prelogin here always declines encryption; SQL Server can offer it.
		/// </summary>
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		readonly string dataFolder, user, password;
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		readonly List<TcpClient> clients = new List<TcpClient>();
		/// <summary>
		///	Dump devices by name, with their files; shared by all connections
		/// </summary>
		readonly Dictionary<string, string> devices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public SqlServer(string dataFolder, string user, string password)
		{
			this.dataFolder = dataFolder;
			this.user = user;
			this.password = password;
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true }.Start();
		}

		/// <summary>
		///	The port that the system picked
		/// </summary>
		public int Port { get; private set; }

		public void Dispose()
		{
			listener.Stop();
			lock (clients)
				foreach (TcpClient client in clients)
					client.Close();
		}

		void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					lock (clients)
						clients.Add(client);
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (Exception) { }	// stopped by Dispose
		}

		void Serve(TcpClient client)
		{
			try
			{
				NetworkStream stream = client.GetStream();
				int type;
				byte[] request;
				while ((request = ReadMessage(stream, out type)) != null)
					SendMessage(stream, Answer(type, request));
			}
			catch (Exception) { }	// the client, or Dispose, closed it
			finally
			{
				client.Close();
			}
		}

		/// <summary>
		///	One message from its packets; null when the client has gone
		/// </summary>
		static byte[] ReadMessage(Stream stream, out int type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (!ReadFully(stream, header, 8))
					return null;
				type = header[0];
				byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadFully(stream, payload, payload.Length))
					return null;
				message.Write(payload, 0, payload.Length);
			} while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		static bool ReadFully(Stream stream, byte[] buffer, int count)
		{
			for (int done = 0, n; done < count; done += n)
				if ((n = stream.Read(buffer, done, count - done)) == 0)
					return false;
			return true;
		}

		static void SendMessage(Stream stream, byte[] message)
		{
			int offset = 0, id = 1;
			do
			{
				int size = Math.Min(4096 - 8, message.Length - offset);
				bool last = offset + size == message.Length;
				byte[] packet = new byte[size + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((size + 8) >> 8);
				packet[3] = (byte)(size + 8);
				packet[6] = (byte)id++;
				Array.Copy(message, offset, packet, 8, size);
				stream.Write(packet, 0, packet.Length);
				offset += size;
			} while (offset < message.Length);
		}

		byte[] Answer(int type, byte[] request)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			switch (type)
			{
				case 0x12:
					// VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then their data
					w.Write(new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1,
						0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
						14, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
					break;
				case 0x10:
					Login(w, request);
					break;
				case 0x01:
					Execute(w, Encoding.Unicode.GetString(request, HeadersLength(request),
						request.Length - HeadersLength(request)), new Dictionary<string, string>(), 0xFD);
					break;
				case 0x03:
					Rpc(w, request);
					break;
			}
			return ms.ToArray();
		}

		static int HeadersLength(byte[] request)
		{
			return BitConverter.ToInt32(request, 0);
		}

		void Login(BinaryWriter w, byte[] login)
		{
			string name = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 40), 2 * BitConverter.ToUInt16(login, 42));
			byte[] secret = new byte[2 * BitConverter.ToUInt16(login, 46)];
			Array.Copy(login, BitConverter.ToUInt16(login, 44), secret, 0, secret.Length);
			for (int i = 0; i < secret.Length; i++)
			{
				int b = secret[i] ^ 0xA5;
				secret[i] = (byte)((b << 4 | b >> 4) & 0xFF);
			}
			if (name != user || Encoding.Unicode.GetString(secret) != password)
			{
				Error(w, 18456, 14, "Login failed for user '" + name + "'.");
				Done(w, 0xFD, 0x02, 0);
				return;
			}
			EnvChange(w, 1, "master", "master");
			w.Write((byte)0xE3);
			w.Write((ushort)8);
			w.Write((byte)7);
			w.Write((byte)5);
			w.Write(Collation);
			w.Write((byte)0);
			string program = "Stubs.SqlServer";
			w.Write((byte)0xAD);
			w.Write((ushort)(1 + 4 + 1 + 2 * program.Length + 4));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			BVarChar(w, program);
			w.Write(new byte[] { 14, 0, 0, 0 });
			EnvChange(w, 4, "4096", "4096");
			Done(w, 0xFD, 0, 0);
		}

		/// <summary>
		///	sp_executesql by its procedure id: the statement, the declarations, then the named values
		/// </summary>
		void Rpc(BinaryWriter w, byte[] request)
		{
			int at = HeadersLength(request);
			// Only sp_executesql, sent by its procedure id 10, is accepted here. SQL Server runs
			// any stored procedure, whether named by id or by name.
			if (BitConverter.ToUInt16(request, at) != 0xFFFF || BitConverter.ToUInt16(request, at + 2) != 10)
			{
				Error(w, 2812, 16, "Could not find stored procedure.");
				Done(w, 0xFE, 0x02, 0);
				return;
			}
			at += 6;
			List<string> values = new List<string>();
			Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			while (at < request.Length)
			{
				string name = Encoding.Unicode.GetString(request, at + 1, 2 * request[at]);
				// Every parameter is read as an nvarchar with a collation and a two-byte length.
				// The type byte it skips is never checked, while SQL Server takes parameters of
				// any type.
				at += 1 + 2 * request[at] + 1 + 1 + 2 + Collation.Length;
				int length = BitConverter.ToUInt16(request, at);
				string value = length == 0xFFFF ? null : Encoding.Unicode.GetString(request, at + 2, length);
				at += 2 + (length == 0xFFFF ? 0 : length);
				values.Add(value);
				if (name.Length > 0)
					args[name] = value;
			}
			Execute(w, values[0], args, 0xFE);
		}

		/// <summary>
		///	Carries out one of the statements that ServerConnection sends
		/// </summary>
		void Execute(BinaryWriter w, string sql, Dictionary<string, string> args, byte done)
		{
			const RegexOptions ic = RegexOptions.IgnoreCase;
			sql = sql.Trim();
			Match m;
			try
			{
				if ((m = Regex.Match(sql, @"^use (\w+)$", ic)).Success)
				{
					string db = m.Groups[1].Value;
					if (!db.Equals("master", StringComparison.OrdinalIgnoreCase))
						RequireDatabase(db);
					// A successful use here sends only DONE, without the ENVCHANGE naming the new
					// database that SQL Server sends. Master is accepted even though it has no
					// data file.
					Done(w, done, 0, 0);
				}
				else if (Regex.IsMatch(sql, @"^sp_helpdb$", ic))
				{
					// sp_helpdb here returns a single name column, with one row for each .mdf file
					// in the data folder. SQL Server's sp_helpdb returns further columns, such as
					// size, owner and status.
					string[] files = Directory.GetFiles(dataFolder, "*.mdf");
					Array.Sort(files, StringComparer.OrdinalIgnoreCase);
					w.Write((byte)0x81);
					w.Write((ushort)1);
					w.Write(0);
					w.Write((ushort)0x0001);
					w.Write((byte)0xE7);
					w.Write((ushort)256);
					w.Write(Collation);
					BVarChar(w, "name");
					foreach (string file in files)
					{
						byte[] name = Encoding.Unicode.GetBytes(Path.GetFileNameWithoutExtension(file));
						w.Write((byte)0xD1);
						w.Write((ushort)name.Length);
						w.Write(name);
					}
					Done(w, done, 0x10, files.Length);
				}
				else if ((m = Regex.Match(sql, @"^IF EXISTS \(SELECT \* FROM master\.dbo\.sysdevices WHERE name=(@\w+)\) EXEC sp_dropdevice \1$", ic)).Success)
				{
					lock (devices)
						devices.Remove(Arg(args, m.Groups[1].Value));
					Done(w, done, 0, 0);
				}
				else if ((m = Regex.Match(sql, @"^EXEC sp_addumpdevice 'disk', (@\w+), (@\w+)$", ic)).Success)
				{
					string name = Arg(args, m.Groups[1].Value);
					lock (devices)
					{
						// Devices live only in this object's dictionary and vanish with it. SQL
						// Server keeps them in master's sysdevices across restarts.
						if (devices.ContainsKey(name))
							throw new SqlFailure(15026, "Logical device '" + name + "' already exists.");
						devices[name] = Arg(args, m.Groups[2].Value);
					}
					Done(w, done, 0, 0);
				}
				else if ((m = Regex.Match(sql, @"^BACKUP (DATABASE|LOG) (@\w+) TO (@\w+)$", ic)).Success)
				{
					Backup(Arg(args, m.Groups[2].Value), Arg(args, m.Groups[3].Value), m.Groups[1].Value.ToUpper() == "LOG");
					Done(w, done, 0, 0);
				}
				else
					throw new SqlFailure(102, "Incorrect syntax near '" + sql.Split(' ')[0] + "'.");
			}
			catch (SqlFailure e)
			{
				Error(w, e.Number, 16, e.Message);
				Done(w, done, 0x02, 0);
			}
		}

		/// <summary>
		///	Appends the database's data file, or its log, to the device's file
		/// </summary>
		void Backup(string db, string device, bool log)
		{
			RequireDatabase(db);
			string file;
			lock (devices)
				if (!devices.TryGetValue(device, out file))
					throw new SqlFailure(3206, "Backup device '" + device + "' does not exist.");
			try
			{
				// The device gets the raw bytes of the file, with no media header or backup set
				// around them, unlike a real SQL Server backup.
				byte[] data = File.ReadAllBytes(DataFile(db, log));
				using (FileStream fs = new FileStream(file, FileMode.Append))
					fs.Write(data, 0, data.Length);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				throw new SqlFailure(3201, "Cannot open backup device '" + device + "'. " + e.Message);
			}
		}

		void RequireDatabase(string db)
		{
			if (!File.Exists(DataFile(db, false)))
				throw new SqlFailure(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly.");
		}

		string DataFile(string db, bool log)
		{
			return Path.Combine(dataFolder, db + (log ? "_log.ldf" : ".mdf"));
		}

		static string Arg(Dictionary<string, string> args, string name)
		{
			string value;
			if (!args.TryGetValue(name, out value))
				throw new SqlFailure(137, "Must declare the scalar variable \"" + name + "\".");
			return value;
		}

		static void BVarChar(BinaryWriter w, string s)
		{
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		static void EnvChange(BinaryWriter w, byte type, string now, string old)
		{
			w.Write((byte)0xE3);
			w.Write((ushort)(1 + 1 + 2 * now.Length + 1 + 2 * old.Length));
			w.Write(type);
			BVarChar(w, now);
			BVarChar(w, old);
		}

		static void Error(BinaryWriter w, int number, byte level, string message)
		{
			string server = "Stubs.SqlServer";
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
			w.Write(number);
			w.Write((byte)1);
			w.Write(level);
			w.Write((ushort)message.Length);
			w.Write(Encoding.Unicode.GetBytes(message));
			BVarChar(w, server);
			BVarChar(w, "");
			w.Write(1);
		}

		static void Done(BinaryWriter w, byte token, ushort status, long rows)
		{
			w.Write(token);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(rows);
		}

		/// <summary>
		///	A statement's error, sent back as an ERROR token
		/// </summary>
		class SqlFailure : Exception
		{
			public SqlFailure(int number, string message) : base(message)
			{
				Number = number;
			}
			public int Number { get; private set; }
		}
	}
}
