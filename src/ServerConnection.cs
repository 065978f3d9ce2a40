/*
 * Manages one SQL Server connection for backing up databases. Connect opens it from OneDB
 * settings, LoadDbList fills a collection of OneDatabase from sp_helpdb, and Backup writes a
 * database or its log to a disk file through a named dump device. Failures return false and leave
 * the exception in lastEx, which ShowConnectError shows after a failed Connect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Windows;
using System.IO;

namespace BulkBackup
{
    public class ServerConnection
    {
        SqlConnection conn;
        /// <summary>
        /// Holds the most recent caught exception; a later success does not clear it.
        /// </summary>
        public Exception  lastEx;
        /// <summary>
        /// Last statement text built by Backup.
        /// </summary>
        public string sql;

        /// <summary>
        /// Connected into the DB server
        /// </summary>
        bool IsConnected = false;
        /// <summary>
        /// Settings from the last non-null Connect call, read by ShowConnectError.
        /// </summary>
        OneDB one;

        /// <summary>
        /// Terminate the DB connection
        /// </summary>
        public void Disconnect()
        {
            // The guard makes repeated calls harmless; a connection whose Open failed is never
            // closed here because IsConnected stayed false.
            if (IsConnected)
            {
                IsConnected = false;
                conn.Close();
                conn = null;
            }
        }

        /// <summary>
        /// Does the real backup
        /// </summary>
        public bool Backup(OneDatabase onedb, string dir, string ext, bool owr, bool log)
        {
            try
            {
                // Runs on the open conn, so Connect must have succeeded first.
                SqlCommand cmd = new SqlCommand("use master", conn);
                cmd.ExecuteNonQuery();
                cmd.Dispose();

                // For database "Sales" with log true, name is "SalesLog"; with dir "C:\bk" and ext
                // "bak", file becomes "C:\bk\SalesLog.bak".
                string name = onedb.Name + (log ? "Log" : "");
                string file = string.Format("{0}.{1}", Path.Combine(dir, name), ext);

                if (owr && File.Exists(file))
                {
                    try { File.Delete(file); }
                    catch (Exception e) { lastEx = e; return false; }
                }

                // Drops any device of the same name so sp_addumpdevice below can register it again
                // with the new file path.
                sql = "IF EXISTS (SELECT * FROM master.dbo.sysdevices WHERE name=@name) EXEC sp_dropdevice @name";

                cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.ExecuteNonQuery();
                cmd.Dispose();

                sql = "EXEC sp_addumpdevice 'disk', @name, @file";
                cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@file", file);
                cmd.ExecuteNonQuery();
                cmd.Dispose();

                sql = string.Format("BACKUP {0} @db TO @name", log ? "LOG" : "DATABASE");
                cmd = new SqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@db", onedb.Name);
                cmd.Parameters.AddWithValue("@name", name);
                // Zero removes the command timeout, so a long backup is not cut off.
                cmd.CommandTimeout = 0;
                cmd.ExecuteNonQuery();
                cmd.Dispose();
            }
            catch(SqlException e)
            {
                lastEx = e;
                return false;
            }
            
            return true;
        }
        
        public void ShowConnectError()
        {
            // Needs one and lastEx set, as they are after Connect fails with a non-null argument.
            string msg = string.Format("Server: {0}\nUser: {1}\n\n{2}", 
                one.ServerName, one.UserName, lastEx.Message);

            MessageBox.Show(msg, "Connection Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public bool Connect(OneDB one)
        {
            // A null argument returns false without touching the current connection or lastEx.
            if (one == null) return false;
            this.one = one;
            Disconnect();

            conn = new SqlConnection();

            string security;

            // Integrated Security is used when trusted login is set or no user name was given.
            if (one.IsTrusted || one.User.Length == 0)
            {
                security = "Integrated Security=true;";
            } 
            else
            {
                // The builder renders the credentials as connection-string text, e.g. "User
                // ID=sa;Password=x", before the ";" is appended.
                security = new SqlConnectionStringBuilder { UserID = one.User, Password = one.Password }.ConnectionString + ";";
            }

            conn.ConnectionString = string.Format("server={0};{1}", one.ServerName, security);

            try
            {
                conn.Open();
                return IsConnected = true;
            }
            catch (Exception e)
            {
                lastEx = e;
            }

            return IsConnected = false;
        }



        public bool LoadDbList(ref System.Collections.ObjectModel.ObservableCollection<OneDatabase> list)
        {
            // The list is emptied even when there is no connection.
            list.Clear();
            if (!IsConnected) return false;

            var names = new System.Collections.ObjectModel.ObservableCollection<string>();

            if (!ListByQuery("sp_helpdb", ref names)) return false;

            foreach (var name in names)
            {
                list.Add(new OneDatabase(name));
            }

            return true;
        }

        public bool ListByQuery(string sql, ref System.Collections.ObjectModel.ObservableCollection<string> list)
        {
            SqlCommand cmd;
            SqlDataReader rdr = null;

            try
            {
                list.Clear();
                cmd = new SqlCommand(sql, conn);
                rdr = cmd.ExecuteReader();
                while (rdr.Read()) list.Add(rdr.GetString(0));
                cmd.Dispose();
            }
            catch (Exception e)
            {
                lastEx = e;
                return false;
            }
            finally
            {
                // Closing in finally frees the reader on the failure path too.
                if (rdr != null && !rdr.IsClosed) rdr.Close();
            }
            return true;
        }
    }
    
}
