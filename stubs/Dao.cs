// Stand-in for the Access database engine's DAO interop (Microsoft.Office.Interop.Access.Dao), which no
// package serves and which cannot run here. A database is a SQLite file (Mono.Data.Sqlite); table
// definitions are the rows of MSysObjects(Name, Connect). Only the members the program calls.
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Mono.Data.Sqlite;

namespace Microsoft.Office.Interop.Access.Dao
{
    /// <summary>
    /// Each Database owns one SQLite connection, which its TableDefs share and Close ends; a
    /// Recordset is a whole result held in a DataTable and walked by index.
    /// </summary>
    public class DBEngine
    {
        public Workspace[] Workspaces = { new Workspace() };

        public Database OpenDatabase(string Name)
        {
            return Workspaces[0].OpenDatabase(Name, false, false, "");
        }

        public void CompactDatabase(string SrcName, string DstName)
        {
            using (SqliteConnection connection = Workspace.Open(SrcName, true))
            using (SqliteCommand command = new SqliteCommand("VACUUM INTO @destination", connection))
            {
                command.Parameters.AddWithValue("@destination", Workspace.UnixPath(DstName));
                command.ExecuteNonQuery();
            }
        }
    }

    public class Workspace
    {
        /// <summary>
        /// Options and Connect are ignored here, whereas DAO opens the file exclusively when
        /// Options is true.
        /// </summary>
        public Database OpenDatabase(string Name, object Options, object ReadOnly, object Connect)
        {
            return new Database(Open(Name, (bool)ReadOnly));
        }

        // SQLite does not see Mono's mapping of backslashes, so paths are mapped here.
        internal static string UnixPath(string path)
        {
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        internal static SqliteConnection Open(string path, bool readOnly)
        {
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder { DataSource = UnixPath(path), FailIfMissing = true, ReadOnly = readOnly };
            SqliteConnection connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }
    }

    public class Database
    {
        private readonly SqliteConnection connection;

        internal Database(SqliteConnection connection)
        {
            this.connection = connection;
        }

        public TableDefs TableDefs
        {
            get
            {
                TableDefs tableDefs = new TableDefs();
                using (SqliteCommand command = new SqliteCommand("SELECT Name, Connect FROM MSysObjects", connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tableDefs.Add(new TableDef(connection, reader.GetString(0), reader.IsDBNull(1) ? "" : reader.GetString(1)));
                    }
                }
                return tableDefs;
            }
        }

        /// <summary>
        /// Name runs only as SQL text here, whereas DAO also accepts a table or query name.
        /// </summary>
        public Recordset OpenRecordset(string Name)
        {
            DataTable table = new DataTable();
            using (SqliteCommand command = new SqliteCommand(Name, connection))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                table.Load(reader);
            }
            return new Recordset(table);
        }

        public void Close()
        {
            connection.Close();
        }
    }

    public class Recordset
    {
        private readonly DataTable table;
        private int position;

        internal Recordset(DataTable table)
        {
            this.table = table;
        }

        public bool EOF
        {
            get { return position >= table.Rows.Count; }
        }

        public Fields Fields
        {
            get { return new Fields(table.Rows[position]); }
        }

        public void MoveNext()
        {
            position++;
        }

        /// <summary>
        /// Does nothing in this stub, whereas DAO closes the recordset.
        /// </summary>
        public void Close()
        {
        }
    }

    public class Fields
    {
        private readonly DataRow row;

        internal Fields(DataRow row)
        {
            this.row = row;
        }

        public Field this[string Item]
        {
            get { return new Field { Value = row[Item] }; }
        }
    }

    public class Field
    {
        public object Value { get; internal set; }
    }

    public class TableDefs : IEnumerable
    {
        private readonly List<TableDef> tableDefs = new List<TableDef>();

        internal void Add(TableDef tableDef)
        {
            tableDefs.Add(tableDef);
        }

        public TableDef this[string Item]
        {
            // An unknown name gives null here, where DAO raises an item-not-found error.
            get { return tableDefs.Find(tableDef => tableDef.Name == Item); }
        }

        public IEnumerator GetEnumerator()
        {
            return tableDefs.GetEnumerator();
        }
    }

    public class TableDef
    {
        private readonly SqliteConnection connection;

        internal TableDef(SqliteConnection connection, string name, string connect)
        {
            this.connection = connection;
            Name = name;
            Connect = connect;
        }

        public string Name { get; private set; }

        public string Connect { get; set; }

        public void RefreshLink()
        {
            using (SqliteCommand command = new SqliteCommand("UPDATE MSysObjects SET Connect = @connect WHERE Name = @name", connection))
            {
                command.Parameters.AddWithValue("@connect", Connect);
                command.Parameters.AddWithValue("@name", Name);
                command.ExecuteNonQuery();
            }
        }
    }
}
