// Stand-in for SQL-DMO, the Windows COM library with which the update program scripts objects, backs a
// database up and ends sessions; no registry serves it. It holds only the members that updateDataBase
// calls, in the forms it calls them, and does their work by sending T-SQL that SQL Server accepts,
// through System.Data.SqlClient, to the server that Connect names. Scripts end their lines in \r\n.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;

namespace SQLDMO
{
    public enum SQLDMO_SCRIPT_TYPE { SQLDMOScrpt_Default = 4 }

    public enum SQLDMO_BACKUP_TYPE { SQLDMOBackup_Database = 0 }

    public enum SQLDMO_RESTORE_TYPE { SQLDMORestore_Database = 0 }

    public class SQLServer
    {
        private SqlConnection connection;
        private SqlConnectionStringBuilder login;

        public bool LoginSecure { get; set; }

        public Collection<_Database> Databases
        {
            get { return new Collection<_Database>((name, owner) => new _Database(Catalog(name))); }
        }

        public void Connect(string serverName, string loginName, string password)
        {
            login = new SqlConnectionStringBuilder { DataSource = serverName, IntegratedSecurity = LoginSecure };
            if (!LoginSecure)
            {
                login.UserID = loginName;
                login.Password = password;
            }
            connection = new SqlConnection(Catalog("master"));
            connection.Open();
        }

        public void DisConnect()
        {
            if (connection != null) connection.Close();
        }

        /// <summary>The sessions on the server, as sp_who lists them.</summary>
        public QueryResults EnumProcesses()
        {
            return new QueryResults(Run(connection, "EXEC sp_who"));
        }

        public void KillProcess(int processId)
        {
            // KILL takes no variable; the id is a number.
            Run(connection, "KILL " + processId);
        }

        private string Catalog(string database)
        {
            return new SqlConnectionStringBuilder(login.ConnectionString) { InitialCatalog = database }.ConnectionString;
        }

        /// <summary>Runs one command with its parameters given as name, value pairs; returns its first result.</summary>
        internal static DataTable Run(SqlConnection c, string sql, params object[] parameters)
        {
            SqlCommand cmd = new SqlCommand(sql, c);
            for (int i = 0; i < parameters.Length; i += 2)
            {
                cmd.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            }
            DataTable t = new DataTable();
            new SqlDataAdapter(cmd).Fill(t);
            return t;
        }

        internal void Run(string sql, params object[] parameters)
        {
            Run(connection, sql, parameters);
        }
    }

    public class SQLServerClass : SQLServer
    {
    }

    /// <summary>A collection whose Item makes the object of that name.</summary>
    public class Collection<T>
    {
        private readonly Func<string, string, T> item;

        public Collection(Func<string, string, T> item)
        {
            this.item = item;
        }

        /// <summary>
        /// Item builds an object for any name without looking it up, unlike SQL-DMO, whose
        /// collections raise an error for a name they do not hold; here a missing table, view or
        /// procedure first shows when its Script throws.
        /// </summary>
        public T Item(string name, string owner = "dbo")
        {
            return item(name, owner);
        }
    }

    public class _Database
    {
        private readonly string connectionString;

        public _Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public Collection<_Table> Tables
        {
            get { return new Collection<_Table>((name, owner) => new _Table(this, owner, name)); }
        }

        public Collection<_View> Views
        {
            get { return new Collection<_View>((name, owner) => new _View(this, owner, name)); }
        }

        public Collection<_StoredProcedure> StoredProcedures
        {
            get { return new Collection<_StoredProcedure>((name, owner) => new _StoredProcedure(this, owner, name)); }
        }

        internal DataTable Query(string sql, params object[] parameters)
        {
            using (SqlConnection c = new SqlConnection(connectionString))
            {
                return SQLServer.Run(c, sql, parameters);
            }
        }

        internal static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }
    }

    /// <summary>A table, view or procedure of one database.</summary>
    public abstract class DbObject
    {
        internal readonly _Database Database;
        internal readonly string Owner;
        internal readonly string Name;

        protected DbObject(_Database database, string owner, string name)
        {
            Database = database;
            Owner = owner;
            Name = name;
        }

        internal string FullName
        {
            get { return _Database.Quote(Owner) + "." + _Database.Quote(Name); }
        }

        /// <summary>CREATE VIEW or CREATE PROCEDURE as the server keeps it.</summary>
        public virtual string Script(SQLDMO_SCRIPT_TYPE type)
        {
            // The script type argument is not read, here or in the table, index and key scripts,
            // unlike SQL-DMO, whose Script output follows the script type flags it is passed.
            DataTable t = Database.Query("SELECT definition FROM sys.sql_modules WHERE object_id = OBJECT_ID(@name)", "@name", FullName);
            if (t.Rows.Count == 0) throw new InvalidOperationException(Name + " does not exist in the database.");
            return t.Rows[0][0] + "\r\nGO\r\n";
        }
    }

    public class _View : DbObject
    {
        public _View(_Database database, string owner, string name) : base(database, owner, name) { }
    }

    public class _StoredProcedure : DbObject
    {
        public _StoredProcedure(_Database database, string owner, string name) : base(database, owner, name) { }
    }

    public class _Table : DbObject
    {
        public _Table(_Database database, string owner, string name) : base(database, owner, name) { }

        public Collection<_Index> Indexes
        {
            get { return new Collection<_Index>((name, owner) => new _Index(this, name)); }
        }

        public _Key PrimaryKey
        {
            get { return new _Key(this); }
        }

        /// <summary>CREATE TABLE with the columns and the primary key, ending in a GO line.</summary>
        public override string Script(SQLDMO_SCRIPT_TYPE type)
        {
            DataTable columns = Database.Query("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE, COLUMN_DEFAULT "
                + "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = @owner AND TABLE_NAME = @name ORDER BY ORDINAL_POSITION", "@owner", Owner, "@name", Name);
            if (columns.Rows.Count == 0) throw new InvalidOperationException(Name + " does not exist in the database.");
            DataTable identity = Database.Query("SELECT name, seed_value, increment_value FROM sys.identity_columns WHERE object_id = OBJECT_ID(@name)", "@name", FullName);
            StringBuilder sql = new StringBuilder("CREATE TABLE " + FullName + " (\r\n");
            foreach (DataRow c in columns.Rows)
            {
                string dataType = (string)c["DATA_TYPE"];
                sql.Append("\t" + _Database.Quote((string)c["COLUMN_NAME"]) + " " + dataType);
                if (new[] { "char", "varchar", "nchar", "nvarchar", "binary", "varbinary" }.Contains(dataType))
                    sql.Append(" (" + (Convert.ToInt32(c["CHARACTER_MAXIMUM_LENGTH"]) == -1 ? "max" : c["CHARACTER_MAXIMUM_LENGTH"].ToString()) + ")");
                else if (dataType == "numeric" || dataType == "decimal")
                    sql.Append(" (" + c["NUMERIC_PRECISION"] + ", " + c["NUMERIC_SCALE"] + ")");
                foreach (DataRow i in identity.Select("name = '" + ((string)c["COLUMN_NAME"]).Replace("'", "''") + "'"))
                {
                    sql.Append(" IDENTITY (" + i["seed_value"] + ", " + i["increment_value"] + ")");
                }
                sql.Append((string)c["IS_NULLABLE"] == "YES" ? " NULL" : " NOT NULL");
                if (c["COLUMN_DEFAULT"] != DBNull.Value) sql.Append(" DEFAULT " + c["COLUMN_DEFAULT"]);
                sql.Append(" ,\r\n");
            }
            if (Index.Find(this, "is_primary_key = 1", null) != null) sql.Append("\t" + Index.Definition(this, "is_primary_key = 1", null) + "\r\n");
            return sql.ToString().TrimEnd(',', '\r', '\n', ' ') + "\r\n)\r\nGO\r\n";
        }
    }

    /// <summary>What _Index and _Key share: an index of a table, read from sys.indexes.</summary>
    internal static class Index
    {
        internal static DataRow Find(_Table table, string condition, string name)
        {
            DataTable t = table.Database.Query("SELECT name, index_id, is_unique, type_desc FROM sys.indexes WHERE object_id = OBJECT_ID(@table) AND "
                + condition, "@table", table.FullName, "@index", name);
            return t.Rows.Count == 0 ? null : t.Rows[0];
        }

        /// <summary>CONSTRAINT n PRIMARY KEY, or CREATE INDEX n ON t, with the index's columns.</summary>
        internal static string Definition(_Table table, string condition, string name)
        {
            DataRow ix = Find(table, condition, name);
            if (ix == null) throw new InvalidOperationException("No such index on " + table.Name + ".");
            DataTable columns = table.Database.Query("SELECT COL_NAME(object_id, column_id) AS name, is_descending_key FROM sys.index_columns "
                + "WHERE object_id = OBJECT_ID(@table) AND index_id = @id ORDER BY key_ordinal", "@table", table.FullName, "@id", ix["index_id"]);
            string list = string.Join(", ", columns.Rows.Cast<DataRow>().Select(c => _Database.Quote((string)c["name"]) + (Convert.ToBoolean(c["is_descending_key"]) ? " DESC" : " ASC")));
            return name == null
                ? "CONSTRAINT " + _Database.Quote((string)ix["name"]) + " PRIMARY KEY " + ix["type_desc"] + " (" + list + ")"
                : "CREATE " + (Convert.ToBoolean(ix["is_unique"]) ? "UNIQUE " : "") + ix["type_desc"] + " INDEX " + _Database.Quote(name) + " ON " + table.FullName + " (" + list + ")";
        }
    }

    public class _Index
    {
        private readonly _Table table;
        private readonly string name;

        public _Index(_Table table, string name)
        {
            this.table = table;
            this.name = name;
        }

        public string Script(SQLDMO_SCRIPT_TYPE type)
        {
            return Index.Definition(table, "name = @index", name) + "\r\nGO\r\n";
        }
    }

    public class _Key
    {
        private readonly _Table table;

        public _Key(_Table table)
        {
            this.table = table;
        }

        public string Script(SQLDMO_SCRIPT_TYPE type)
        {
            return "ALTER TABLE " + table.FullName + " ADD " + Index.Definition(table, "is_primary_key = 1", null) + "\r\nGO\r\n";
        }
    }

    public class Backup
    {
        public SQLDMO_BACKUP_TYPE Action { get; set; }
        public string Database { get; set; }
        public string Files { get; set; }
        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public bool Initialize { get; set; }

        public void SQLBackup(SQLServer server)
        {
            server.Run("BACKUP DATABASE @database TO DISK = @files WITH " + (Initialize ? "INIT" : "NOINIT") + ", NAME = @name, DESCRIPTION = @description",
                "@database", Database, "@files", Files, "@name", BackupSetName, "@description", BackupSetDescription);
        }
    }

    public class BackupClass : Backup
    {
    }

    public class Restore
    {
        public SQLDMO_RESTORE_TYPE Action { get; set; }
        public string Database { get; set; }
        public string Files { get; set; }
        public int FileNumber { get; set; }
        public bool ReplaceDatabase { get; set; }

        public void SQLRestore(SQLServer server)
        {
            server.Run("RESTORE DATABASE @database FROM DISK = @files WITH FILE = @file" + (ReplaceDatabase ? ", REPLACE" : ""),
                "@database", Database, "@files", Files, "@file", FileNumber);
        }
    }

    public class RestoreClass : Restore
    {
    }

    /// <summary>A result whose rows and columns count from 1.</summary>
    public class QueryResults
    {
        private readonly DataTable table;

        public QueryResults(DataTable table)
        {
            this.table = table;
        }

        public int Columns
        {
            get { return table.Columns.Count; }
        }

        public int Rows
        {
            get { return table.Rows.Count; }
        }

        public string get_ColumnName(int column)
        {
            return table.Columns[column - 1].ColumnName;
        }

        public int GetColumnLong(int row, int column)
        {
            return Convert.ToInt32(table.Rows[row - 1][column - 1]);
        }

        public string GetColumnString(int row, int column)
        {
            return Convert.ToString(table.Rows[row - 1][column - 1]);
        }
    }
}
