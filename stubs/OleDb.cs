// Stand-in for the Access database engine's OLE DB provider (System.Data.OleDb), which Mono does not
// implement. Compiled into the program, where these types take the place of System.Data's. The file that
// Data Source names is a SQLite file (Mono.Data.Sqlite); `?` parameters are bound by position. The
// enumerator lists the providers registered under HKEY_CLASSES_ROOT\CLSID. Only the members the program calls.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Office.Interop.Access.Dao;
using Microsoft.Win32;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// Open makes the SQLite connection that each later command wraps; readers and parameters pass
    /// straight through to Mono.Data.Sqlite.
    /// </summary>
    public class OleDbConnection : IDisposable
    {
        private readonly string dataSource;

        internal SqliteConnection Connection;

        public OleDbConnection(string connectionString)
        {
            dataSource = (string)new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"];
        }

        public void Open()
        {
            // Only Data Source is used; the Provider key goes unchecked here, unlike OLE DB.
            Connection = Workspace.Open(dataSource, false);
        }

        public void Close()
        {
            Connection?.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class OleDbCommand : IDisposable
    {
        private readonly SqliteCommand command;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            // Takes the connection as it is at this moment, so the command must be made after
            // Open, unlike OLE DB.
            command = new SqliteCommand(cmdText, connection.Connection);
            Parameters = new OleDbParameterCollection(command);
        }

        /// <summary>
        /// Stored but never applied in this stub.
        /// </summary>
        public CommandType CommandType { get; set; }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return command.ExecuteNonQuery();
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(command.ExecuteReader());
        }

        public void Dispose()
        {
            command.Dispose();
        }
    }

    public class OleDbParameterCollection
    {
        private readonly SqliteCommand command;

        internal OleDbParameterCollection(SqliteCommand command)
        {
            this.command = command;
        }

        // OLE DB binds by position and ignores the name.
        public void AddWithValue(string parameterName, object value)
        {
            command.Parameters.Add(new SqliteParameter { Value = value });
        }
    }

    public class OleDbDataReader : IDisposable
    {
        private readonly SqliteDataReader reader;

        internal OleDbDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public int FieldCount
        {
            get { return reader.FieldCount; }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public string GetName(int ordinal)
        {
            return reader.GetName(ordinal);
        }

        public object GetValue(int ordinal)
        {
            return reader.GetValue(ordinal);
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    public class OleDbEnumerator
    {
        public DataTable GetElements()
        {
            DataTable table = new DataTable();
            table.Columns.Add("SOURCES_NAME");
            table.Columns.Add("SOURCES_CLSID");
            using (RegistryKey clsid = Registry.ClassesRoot.OpenSubKey("CLSID"))
            {
                foreach (string name in clsid?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey key = clsid.OpenSubKey(name))
                    using (RegistryKey provider = key.OpenSubKey("OLE DB Provider"))
                    {
                        if (provider != null) table.Rows.Add(key.GetValue(""), name.ToUpperInvariant());
                    }
                }
            }
            return table;
        }
    }
}
