// Part of the SQL Server stand-in (see Program.cs): runs T-SQL, parsed by ScriptDom, against schemas
// held in DataSets, one a database. Every answer is computed from those schemas.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public class Engine
    {
        private static readonly string[] CharTypes = { "char", "varchar", "nchar", "nvarchar", "binary", "varbinary" };
        private static readonly Dictionary<string, int?[]> Numbers = new Dictionary<string, int?[]>
        {
            { "int", new int?[] { 10, 10, 0 } }, { "smallint", new int?[] { 5, 10, 0 } },
            { "tinyint", new int?[] { 3, 10, 0 } }, { "bigint", new int?[] { 19, 10, 0 } },
            { "money", new int?[] { 19, 10, 4 } }, { "smallmoney", new int?[] { 10, 10, 4 } },
            { "float", new int?[] { 53, 2, null } }, { "real", new int?[] { 24, 2, null } },
        };

        private readonly Server server;
        private readonly string disk;
        public readonly Dictionary<string, DataSet> Databases = new Dictionary<string, DataSet>(StringComparer.OrdinalIgnoreCase);
        private Session session;
        private Dictionary<string, object> parameters;
        /// <summary>What sp_configure set: [0] the configured value, [1] the value in use since RECONFIGURE.</summary>
        private readonly Dictionary<string, int[]> configurations = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);

        public Engine(Server server, string disk)
        {
            this.server = server;
            this.disk = disk;
            Databases["master"] = NewDatabase("master");
        }

        /// <summary>Runs a batch; rpc: it came as sp_executesql, so DONEINPROC, RETURNSTATUS and DONEPROC close it.</summary>
        public void Batch(Session s, string sql, Dictionary<string, object> p, Reply r, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            int status = 0;
            session = s;
            parameters = p ?? new Dictionary<string, object>();
            try
            {
                IList<ParseError> errors;
                // The parser starts with QUOTED_IDENTIFIER off, so "x" in double quotes is read as
                // a string literal, whereas SqlClient connections to SQL Server run with
                // QUOTED_IDENTIFIER on and take it as an identifier.
                TSqlScript script = (TSqlScript)new TSql160Parser(false).Parse(new StringReader(sql), out errors);
                if (errors.Count > 0)
                {
                    throw new SqlError(102, errors[0].Message);
                }
                if (script.Batches.Count > 1)
                {
                    // GO separates batches in client tools; the server takes it for a syntax error.
                    throw new SqlError(102, "Incorrect syntax near 'GO'.");
                }
                // The first failing statement ends the whole batch here, whereas SQL Server, for
                // many errors such as an object name that already exists, ends only that statement
                // and runs the ones after it.
                foreach (TSqlStatement statement in script.Batches.SelectMany(b => b.Statements))
                {
                    // A statement changes all or nothing.
                    DataSet current = Db(session.Database);
                    DataTable result;
                    try
                    {
                        result = Execute(statement, current);
                        current.AcceptChanges();
                    }
                    catch
                    {
                        current.RejectChanges();
                        throw;
                    }
                    if (result != null) r.Rows(result);
                    r.Done(done, result != null ? 0x11 : 1, result != null ? result.Rows.Count : 0);
                }
            }
            catch (Exception e)
            {
                // Every error goes out at severity 16, and one not raised as SqlError takes number
                // 50000; SQL Server's levels differ from error to error.
                r.Error(e is SqlError ? ((SqlError)e).Number : 50000, e.Message, 16);
                r.Done(done, 3, 0);
                status = 2;
            }
            if (rpc)
            {
                r.W.Write((byte)0x79);
                r.W.Write(0);
                r.Done(0xFE, status, 0);
            }
            else
            {
                r.Done(0xFD, status, 0);
            }
        }

        private DataTable Execute(TSqlStatement st, DataSet ds)
        {
            if (st is SelectStatement && ((SelectStatement)st).QueryExpression is QuerySpecification)
                return Query((QuerySpecification)((SelectStatement)st).QueryExpression);
            if (st is ExecuteStatement) return Exec((ExecuteStatement)st);
            if (st is CreateTableStatement)
            {
                CreateTableStatement ct = (CreateTableStatement)st;
                // Objects are keyed by their base name alone, with the schema dropped, so two
                // schemas cannot hold the same name here as they can in SQL Server, and the
                // catalog rows always report dbo.
                string name = NewName(ds, ct.SchemaObjectName.BaseIdentifier.Value);
                int id = AddObject(ds, name, "U", 0, null, null);
                Elements(ds, id, name, ct.Definition);
            }
            else if (st is AlterTableAddTableElementStatement)
            {
                AlterTableAddTableElementStatement a = (AlterTableAddTableElementStatement)st;
                Elements(ds, TableId(ds, a.SchemaObjectName), a.SchemaObjectName.BaseIdentifier.Value, a.Definition);
            }
            else if (st is AlterTableAlterColumnStatement) AlterColumn(ds, (AlterTableAlterColumnStatement)st);
            else if (st is AlterTableDropTableElementStatement) DropConstraints(ds, (AlterTableDropTableElementStatement)st);
            else if (st is CreateIndexStatement)
            {
                CreateIndexStatement ci = (CreateIndexStatement)st;
                AddIndex(ds, TableId(ds, ci.OnName), ci.OnName.BaseIdentifier.Value, ci.Name.Value, ci.Unique, ci.Clustered ?? false, false, ci.Columns, null);
            }
            else if (st is DropIndexStatement) DropIndexes(ds, (DropIndexStatement)st);
            else if (st is CreateViewStatement)
                AddObject(ds, NewName(ds, ((CreateViewStatement)st).SchemaObjectName.BaseIdentifier.Value), "V", 0, Text(st), null);
            else if (st is CreateProcedureStatement)
                AddObject(ds, NewName(ds, ((CreateProcedureStatement)st).ProcedureReference.Name.BaseIdentifier.Value), "P", 0, Text(st), null);
            else if (st is CreateFunctionStatement)
                AddObject(ds, NewName(ds, ((CreateFunctionStatement)st).Name.BaseIdentifier.Value), "FN", 0, Text(st), null);
            else if (st is DropViewStatement || st is DropProcedureStatement || st is DropTableStatement)
            {
                string type = st is DropViewStatement ? "V" : st is DropTableStatement ? "U" : "P";
                foreach (SchemaObjectName n in ((DropObjectsStatement)st).Objects)
                {
                    DataRow o = Find(ds, "objects", "name = " + Q(n.BaseIdentifier.Value) + " and type = '" + type + "'");
                    if (o == null) throw new SqlError(3701, "Cannot drop the " + (type == "V" ? "view" : type == "U" ? "table" : "procedure") + " '" + n.BaseIdentifier.Value + "', because it does not exist or you do not have permission.");
                    foreach (string table in new[] { "objects", "columns", "indexes", "index_columns" })
                    {
                        foreach (DataRow r in ds.Tables[table].Select((table == "objects" ? "owner = " : "table = ") + o["id"])) r.Delete();
                    }
                    o.Delete();
                }
            }
            else if (st is CreateDatabaseStatement)
            {
                string name = ((CreateDatabaseStatement)st).DatabaseName.Value;
                if (Databases.ContainsKey(name)) throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
                Databases[name] = NewDatabase(name);
            }
            else if (st is DropDatabaseStatement)
            {
                foreach (Identifier i in ((DropDatabaseStatement)st).Databases)
                {
                    Db(i.Value);
                    if (server.Sessions.Any(x => x.Database.Equals(i.Value, StringComparison.OrdinalIgnoreCase)))
                        throw new SqlError(3702, "Cannot drop database \"" + i.Value + "\" because it is currently in use.");
                    Databases.Remove(i.Value);
                }
            }
            else if (st is KillStatement) Kill(Convert.ToInt32(Eval(((KillStatement)st).Parameter, null)));
            else if (st is BackupDatabaseStatement)
            {
                BackupDatabaseStatement b = (BackupDatabaseStatement)st;
                // BACKUP overwrites the file with the whole DataSet as XML, whatever INIT, NOINIT,
                // NAME or DESCRIPTION say, where SQL Server appends a new backup set under NOINIT.
                string file = Disk(b.Devices[0].PhysicalDevice);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                Db(DbName(b.DatabaseName)).WriteXml(file, XmlWriteMode.WriteSchema);
            }
            else if (st is RestoreStatement)
            {
                RestoreStatement rs = (RestoreStatement)st;
                // FILE and REPLACE are not read, and the database is swapped even while sessions
                // use it, where SQL Server picks the numbered backup set and needs exclusive
                // access to the database.
                string file = Disk(rs.Devices[0].PhysicalDevice), name = DbName(rs.DatabaseName);
                if (!File.Exists(file)) throw new SqlError(3201, "Cannot open backup device '" + file + "'. Operating system error 2(The system cannot find the file specified.).");
                DataSet restored = new DataSet();
                restored.ReadXml(file, XmlReadMode.ReadSchema);
                restored.AcceptChanges();
                restored.DataSetName = name;
                Databases[name] = restored;
            }
            else if (st is ReconfigureStatement)
            {
                foreach (int[] value in configurations.Values) value[1] = value[0];
            }
            else if (!(st is AlterDatabaseSetStatement))
            {
                // ALTER DATABASE ... SET skips this branch and changes nothing, where SQL Server
                // applies the option, such as SINGLE_USER.
                throw new SqlError(40000, "The SQL Server stand-in does not serve " + st.GetType().Name + ".");
            }
            return null;
        }

        // ---- the schema store ----

        private static DataSet NewDatabase(string name)
        {
            DataSet ds = new DataSet(name);
            ds.Tables.Add(Table("objects", "id:int name type owner:int definition col"));
            ds.Tables.Add(Table("columns", "table:int name colid:int type length:int prec:int scale:int nullable:int ident:int seed:int incr:int"));
            ds.Tables.Add(Table("indexes", "table:int name index_id:int unique:int clustered:int pk:int"));
            ds.Tables.Add(Table("index_columns", "table:int index_id:int col ordinal:int descending:int"));
            return ds;
        }

        /// <summary>A table from a list of column names, each string unless it ends in :int.</summary>
        private static DataTable Table(string name, string columns)
        {
            DataTable t = new DataTable(name);
            foreach (string c in columns.Split(' '))
            {
                t.Columns.Add(c.Split(':')[0], c.EndsWith(":int") ? typeof(int) : typeof(string));
            }
            return t;
        }

        private DataSet Db(string name)
        {
            DataSet ds;
            if (!Databases.TryGetValue(name, out ds)) throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
            return ds;
        }

        private static string Q(string s)
        {
            return "'" + s.Replace("'", "''") + "'";
        }

        private static DataRow Find(DataSet ds, string table, string filter)
        {
            return ds.Tables[table].Select(filter).FirstOrDefault();
        }

        private static string NewName(DataSet ds, string name)
        {
            if (Find(ds, "objects", "name = " + Q(name)) != null)
                throw new SqlError(2714, "There is already an object named '" + name + "' in the database.");
            return name;
        }

        private static int NextId(DataSet ds)
        {
            return ds.Tables["objects"].Rows.Cast<DataRow>().Select(r => (int)r["id"]).DefaultIfEmpty(1000).Max() + 1;
        }

        private static int AddObject(DataSet ds, string name, string type, int parent, string definition, string col)
        {
            int id = NextId(ds);
            ds.Tables["objects"].Rows.Add(id, name, type, parent, definition, col);
            return id;
        }

        private static int TableId(DataSet ds, SchemaObjectName n)
        {
            DataRow t = Find(ds, "objects", "name = " + Q(n.BaseIdentifier.Value) + " and type = 'U'");
            if (t == null) throw new SqlError(4902, "Cannot find the object \"" + n.BaseIdentifier.Value + "\" because it does not exist or you do not have permissions.");
            return (int)t["id"];
        }

        private static DataRow Column(DataSet ds, int table, string name)
        {
            return Find(ds, "columns", "table = " + table + " and name = " + Q(name));
        }

        /// <summary>The text of a statement or expression as it was written.</summary>
        private static string Text(TSqlFragment f)
        {
            return string.Concat(f.ScriptTokenStream.Skip(f.FirstTokenIndex).Take(f.LastTokenIndex - f.FirstTokenIndex + 1).Select(t => t.Text));
        }

        /// <summary>Columns and constraints of CREATE TABLE or ALTER TABLE ADD.</summary>
        private static void Elements(DataSet ds, int table, string tableName, TableDefinition def)
        {
            foreach (ColumnDefinition cd in def.ColumnDefinitions)
            {
                string name = cd.ColumnIdentifier.Value;
                if (Column(ds, table, name) != null)
                    throw new SqlError(2705, "Column names in each table must be unique. Column name '" + name + "' in table '" + tableName + "' is specified more than once.");
                DataRow c = ds.Tables["columns"].NewRow();
                c["table"] = table;
                c["name"] = name;
                c["colid"] = ds.Tables["columns"].Select("table = " + table).Length + 1;
                SetType(c, cd.DataType);
                c["ident"] = cd.IdentityOptions != null ? 1 : 0;
                c["seed"] = cd.IdentityOptions != null && cd.IdentityOptions.IdentitySeed != null ? int.Parse(Text(cd.IdentityOptions.IdentitySeed)) : 1;
                c["incr"] = cd.IdentityOptions != null && cd.IdentityOptions.IdentityIncrement != null ? int.Parse(Text(cd.IdentityOptions.IdentityIncrement)) : 1;
                c["nullable"] = cd.IdentityOptions != null ? 0 : 1;
                ds.Tables["columns"].Rows.Add(c);
                foreach (ConstraintDefinition con in cd.Constraints)
                {
                    if (con is NullableConstraintDefinition) c["nullable"] = ((NullableConstraintDefinition)con).Nullable ? 1 : 0;
                    else if (con is UniqueConstraintDefinition) Key(ds, table, tableName, (UniqueConstraintDefinition)con, name);
                    else throw new SqlError(40000, "The SQL Server stand-in does not serve " + con.GetType().Name + ".");
                }
                if (cd.DefaultConstraint != null) AddDefault(ds, table, tableName, name, cd.DefaultConstraint);
            }
            foreach (ConstraintDefinition con in def.TableConstraints)
            {
                if (con is UniqueConstraintDefinition) Key(ds, table, tableName, (UniqueConstraintDefinition)con, null);
                else if (con is DefaultConstraintDefinition) AddDefault(ds, table, tableName, ((DefaultConstraintDefinition)con).Column.Value, (DefaultConstraintDefinition)con);
                else throw new SqlError(40000, "The SQL Server stand-in does not serve " + con.GetType().Name + ".");
            }
        }

        private static void SetType(DataRow c, DataTypeReference type)
        {
            SqlDataTypeReference t = type as SqlDataTypeReference;
            if (t == null) throw new SqlError(2715, "Column, parameter, or variable: Cannot find data type " + type.Name.BaseIdentifier.Value + ".");
            string name = t.SqlDataTypeOption.ToString().ToLowerInvariant();
            IList<Literal> p = t.Parameters;
            bool numeric = name == "numeric" || name == "decimal";
            c["type"] = name;
            c["length"] = !CharTypes.Contains(name) ? 0 : p.Count == 0 ? 1 : p[0] is MaxLiteral ? -1 : int.Parse(p[0].Value);
            c["prec"] = numeric ? (p.Count > 0 ? int.Parse(p[0].Value) : 18) : 0;
            c["scale"] = numeric && p.Count > 1 ? int.Parse(p[1].Value) : 0;
        }

        /// <summary>A default as SQL Server keeps it: in parentheses, numbers in two.</summary>
        private static string DefaultText(ScalarExpression e)
        {
            while (e is ParenthesisExpression) e = ((ParenthesisExpression)e).Expression;
            bool number = e is IntegerLiteral || e is NumericLiteral || e is RealLiteral || e is MoneyLiteral
                || (e is UnaryExpression && ((UnaryExpression)e).Expression is Literal);
            return number ? "((" + Text(e) + "))" : "(" + Text(e) + ")";
        }

        /// <summary>The default constraint bound to a column, or null.</summary>
        private static DataRow DefaultOf(DataSet ds, int table, string col)
        {
            return Find(ds, "objects", "owner = " + table + " and type = 'D' and col = " + Q(col));
        }

        private static void AddDefault(DataSet ds, int table, string tableName, string col, DefaultConstraintDefinition d)
        {
            if (Column(ds, table, col) == null) throw new SqlError(1752, "Column '" + col + "' in table '" + tableName + "' is invalid for creating a default constraint.");
            if (DefaultOf(ds, table, col) != null)
                throw new SqlError(1781, "Column already has a DEFAULT bound to it.");
            string name = d.ConstraintIdentifier != null ? NewName(ds, d.ConstraintIdentifier.Value)
                : "DF__" + tableName + "__" + col + "__" + NextId(ds).ToString("X8");
            AddObject(ds, name, "D", table, DefaultText(d.Expression), col);
        }

        /// <summary>PRIMARY KEY or UNIQUE, on the columns it names or else on the column it stands beside.</summary>
        private static void Key(DataSet ds, int table, string tableName, UniqueConstraintDefinition u, string column)
        {
            if (u.IsPrimaryKey && Find(ds, "indexes", "table = " + table + " and pk = 1") != null)
                throw new SqlError(1779, "Table '" + tableName + "' already has a primary key defined on it.");
            string name = u.ConstraintIdentifier != null ? NewName(ds, u.ConstraintIdentifier.Value)
                : (u.IsPrimaryKey ? "PK__" : "UQ__") + tableName + "__" + NextId(ds).ToString("X8");
            AddIndex(ds, table, tableName, name, true, u.Clustered ?? u.IsPrimaryKey, u.IsPrimaryKey, u.Columns, column);
            AddObject(ds, name, u.IsPrimaryKey ? "PK" : "UQ", table, null, null);
        }

        private static void AddIndex(DataSet ds, int table, string tableName, string name, bool unique, bool clustered, bool pk, IList<ColumnWithSortOrder> columns, string column)
        {
            if (Find(ds, "indexes", "table = " + table + " and name = " + Q(name)) != null)
                throw new SqlError(1913, "The operation failed because an index or statistics with name '" + name + "' already exists on table '" + tableName + "'.");
            // A clustered index always takes id 1 and a second one is not refused, whereas SQL
            // Server allows one clustered index per table; nonclustered ids count on from the
            // largest, so the first one on a heap gets 2.
            int id = clustered ? 1 : ds.Tables["indexes"].Select("table = " + table).Select(r => (int)r["index_id"]).DefaultIfEmpty(1).Max() + 1;
            List<KeyValuePair<string, bool>> cols = columns.Select(c => new KeyValuePair<string, bool>(
                c.Column.MultiPartIdentifier.Identifiers.Last().Value, c.SortOrder == SortOrder.Descending)).ToList();
            if (cols.Count == 0) cols.Add(new KeyValuePair<string, bool>(column, false));
            for (int i = 0; i < cols.Count; i++)
            {
                DataRow c = Column(ds, table, cols[i].Key);
                if (c == null) throw new SqlError(1911, "Column name '" + cols[i].Key + "' does not exist in the target table or view.");
                // Only a column made in this same statement becomes NOT NULL for its key.
                if (pk && (int)c["nullable"] == 1 && c.RowState != DataRowState.Added)
                    throw new SqlError(8111, "Cannot define PRIMARY KEY constraint on nullable column in table '" + tableName + "'.");
                if (pk) c["nullable"] = 0;
                ds.Tables["index_columns"].Rows.Add(table, id, c["name"], i + 1, cols[i].Value ? 1 : 0);
            }
            ds.Tables["indexes"].Rows.Add(table, name, id, unique ? 1 : 0, clustered ? 1 : 0, pk ? 1 : 0);
        }

        private static void AlterColumn(DataSet ds, AlterTableAlterColumnStatement a)
        {
            int table = TableId(ds, a.SchemaObjectName);
            string col = a.ColumnIdentifier.Value;
            DataRow c = Column(ds, table, col);
            if (c == null) throw new SqlError(4924, "ALTER TABLE ALTER COLUMN failed because column '" + col + "' does not exist in table '" + a.SchemaObjectName.BaseIdentifier.Value + "'.");
            if (a.DataType == null) throw new SqlError(40000, "The SQL Server stand-in does not serve this ALTER COLUMN.");
            foreach (DataRow ic in ds.Tables["index_columns"].Select("table = " + table + " and col = " + Q(col)))
            {
                DataRow ix = Find(ds, "indexes", "table = " + table + " and index_id = " + ic["index_id"]);
                throw new SqlError(5074, "The object '" + ix["name"] + "' is dependent on column '" + col + "'.");
            }
            SetType(c, a.DataType);
            c["nullable"] = a.AlterTableAlterColumnOption == AlterTableAlterColumnOption.NotNull ? 0 : 1;
        }

        private static void DropConstraints(DataSet ds, AlterTableDropTableElementStatement d)
        {
            int table = TableId(ds, d.SchemaObjectName);
            foreach (AlterTableDropTableElement e in d.AlterTableDropTableElements)
            {
                // DROP COLUMN is not served: a column element finds no row and ends in error 3728,
                // where SQL Server would drop the column.
                DataRow o = e.TableElementType == TableElementType.Column ? null
                    : Find(ds, "objects", "owner = " + table + " and name = " + Q(e.Name.Value));
                if (o == null) throw new SqlError(3728, "'" + e.Name.Value + "' is not a constraint.");
                DataRow ix = Find(ds, "indexes", "table = " + table + " and name = " + Q(e.Name.Value));
                if (ix != null) DropIndex(ds, ix);
                o.Delete();
            }
        }

        private static void DropIndexes(DataSet ds, DropIndexStatement d)
        {
            foreach (DropIndexClauseBase clause in d.DropIndexClauses)
            {
                BackwardsCompatibleDropIndexClause old = clause as BackwardsCompatibleDropIndexClause;
                string table = old != null ? old.Index.BaseIdentifier.Value : ((DropIndexClause)clause).Object.BaseIdentifier.Value;
                string index = old != null ? old.Index.ChildIdentifier.Value : ((DropIndexClause)clause).Index.Value;
                DataRow t = Find(ds, "objects", "name = " + Q(table) + " and type = 'U'");
                DataRow ix = t == null ? null : Find(ds, "indexes", "table = " + t["id"] + " and name = " + Q(index));
                if (ix == null) throw new SqlError(3701, "Cannot drop the index '" + table + "." + index + "', because it does not exist or you do not have permission.");
                if ((int)ix["pk"] == 1 || Find(ds, "objects", "name = " + Q(index)) != null)
                    throw new SqlError(3723, "An explicit DROP INDEX is not allowed on index '" + table + "." + index + "'. It is being used for PRIMARY KEY constraint enforcement.");
                DropIndex(ds, ix);
            }
        }

        private static void DropIndex(DataSet ds, DataRow ix)
        {
            foreach (DataRow ic in ds.Tables["index_columns"].Select("table = " + ix["table"] + " and index_id = " + ix["index_id"]))
            {
                ic.Delete();
            }
            ix.Delete();
        }

        private void Kill(int spid)
        {
            Session s = server.Sessions.FirstOrDefault(x => x.Spid == spid);
            if (s == session) throw new SqlError(6104, "Cannot use KILL to kill your own process.");
            if (s == null) throw new SqlError(6106, "Process ID " + spid + " is not an active process ID.");
            s.Kill();
            server.Sessions.Remove(s);
        }

        private string DbName(IdentifierOrValueExpression x)
        {
            return x.Identifier != null ? x.Identifier.Value : Eval(x.ValueExpression, null).ToString();
        }

        /// <summary>A server path such as c:\x.bak, under the stand-in's own disk folder.</summary>
        private string Disk(ScalarExpression e)
        {
            // Example: c:\x.bak is stored as c/x.bak under the folder given to the constructor,
            // not at that path itself as SQL Server would store it.
            return Path.Combine(disk, Eval(e, null).ToString().Replace(":", "").Replace('\\', '/').TrimStart('/'));
        }

        // ---- procedures and the catalog ----

        private DataTable Exec(ExecuteStatement e)
        {
            ExecutableProcedureReference p = e.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference;
            string proc = p == null || p.ProcedureReference.ProcedureReference == null ? ""
                : p.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value.ToLowerInvariant();
            List<object> args = p == null ? null : p.Parameters.Select(x => Eval(x.ParameterValue, null)).ToList();
            switch (proc)
            {
                case "sp_configure":
                    int[] value;
                    // Any option name is taken and stored, where SQL Server rejects an unknown
                    // option, and an advanced one until show advanced options is on.
                    if (!configurations.TryGetValue((string)args[0], out value)) configurations[(string)args[0]] = value = new int[2];
                    value[0] = Convert.ToInt32(args[1]);
                    return null;
                case "xp_cmdshell":
                    // xp_cmdshell runs nothing and returns no rows, whereas SQL Server runs the
                    // command and returns its output lines.
                    return null;
                case "sp_who":
                    // Only five of sp_who's columns are made; SQL Server's result also has ecid,
                    // hostname, blk and request_id.
                    DataTable who = Table("sp_who", "spid:int status loginame dbname cmd");
                    foreach (Session s in server.Sessions)
                    {
                        who.Rows.Add(s.Spid, s == session ? "runnable" : "sleeping", s.Login, s.Database, s == session ? "SELECT" : "AWAITING COMMAND");
                    }
                    return who;
                case "sp_columns_managed":
                    return Filter(Catalog(session.Database, "information_schema.columns"), args, "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME");
                case "sp_indexcolumns_managed":
                    return Filter(Catalog(session.Database, "indexcolumns"), args, "table_catalog", "table_schema", "table_name", "constraint_name", "column_name");
            }
            throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
        }

        private static DataTable Filter(DataTable t, List<object> args, params string[] columns)
        {
            for (int i = 0; i < columns.Length && i < args.Count; i++)
            {
                foreach (DataRow r in t.Select())
                {
                    if (args[i] != DBNull.Value && !Same(r[columns[i]], args[i])) r.Delete();
                }
            }
            t.AcceptChanges();
            return t;
        }

        /// <summary>A catalog view or system table of one database, computed from its schema.</summary>
        private DataTable Catalog(string dbName, string view)
        {
            DataSet ds = Db(dbName);
            DataTable objects = ds.Tables["objects"], columns = ds.Tables["columns"];
            DataTable t;
            switch (view)
            {
                case "sysobjects":
                    t = Table(view, "name id:int xtype type parent_obj:int");
                    foreach (DataRow o in objects.Rows)
                    {
                        string type = (string)o["type"];
                        t.Rows.Add(o["name"], o["id"], type, type == "PK" || type == "UQ" ? "K" : type, o["owner"]);
                    }
                    return t;
                case "syscolumns":
                    t = Table(view, "id:int name colid:int cdefault:int");
                    foreach (DataRow c in columns.Rows)
                    {
                        DataRow d = DefaultOf(ds, (int)c["table"], (string)c["name"]);
                        t.Rows.Add(c["table"], c["name"], c["colid"], d == null ? 0 : d["id"]);
                    }
                    return t;
                case "sysdatabases":
                    t = Table(view, "name dbid:int");
                    foreach (DataSet db in Databases.Values)
                    {
                        t.Rows.Add(db.DataSetName, t.Rows.Count + 1);
                    }
                    return t;
                case "information_schema.columns":
                    t = Table(view, "TABLE_CATALOG TABLE_SCHEMA TABLE_NAME COLUMN_NAME ORDINAL_POSITION:int COLUMN_DEFAULT IS_NULLABLE DATA_TYPE CHARACTER_MAXIMUM_LENGTH:int CHARACTER_OCTET_LENGTH:int NUMERIC_PRECISION:int NUMERIC_PRECISION_RADIX:int NUMERIC_SCALE:int DATETIME_PRECISION:int");
                    foreach (DataRow c in columns.Rows)
                    {
                        DataRow table = Find(ds, "objects", "id = " + c["table"]);
                        DataRow d = DefaultOf(ds, (int)c["table"], (string)c["name"]);
                        string type = (string)c["type"];
                        int length = (int)c["length"];
                        object chars = CharTypes.Contains(type) ? length : type == "text" || type == "image" ? int.MaxValue : type == "ntext" ? 1073741823 : (object)DBNull.Value;
                        object octets = chars is int && type.StartsWith("n") && (int)chars > 0 ? (int)chars * 2 : chars;
                        int?[] n = type == "numeric" || type == "decimal" ? new int?[] { (int)c["prec"], 10, (int)c["scale"] }
                            : Numbers.ContainsKey(type) ? Numbers[type] : new int?[3];
                        object datetime = type == "datetime" ? 3 : type == "smalldatetime" ? 0 : (object)DBNull.Value;
                        t.Rows.Add(ds.DataSetName, "dbo", table["name"], c["name"], c["colid"], d == null ? DBNull.Value : d["definition"],
                            (int)c["nullable"] == 1 ? "YES" : "NO", type, chars, octets,
                            (object)n[0] ?? DBNull.Value, (object)n[1] ?? DBNull.Value, (object)n[2] ?? DBNull.Value, datetime);
                    }
                    return t;
                case "information_schema.routines":
                    t = Table(view, "SPECIFIC_CATALOG SPECIFIC_SCHEMA SPECIFIC_NAME ROUTINE_CATALOG ROUTINE_SCHEMA ROUTINE_NAME ROUTINE_TYPE CREATED LAST_ALTERED");
                    foreach (DataRow o in objects.Select("type = 'P' or type = 'FN'"))
                    {
                        t.Rows.Add(ds.DataSetName, "dbo", o["name"], ds.DataSetName, "dbo", o["name"], (string)o["type"] == "P" ? "PROCEDURE" : "FUNCTION");
                    }
                    return t;
                case "sys.configurations":
                    t = Table(view, "name value:int value_in_use:int");
                    foreach (KeyValuePair<string, int[]> c in configurations)
                    {
                        t.Rows.Add(c.Key, c.Value[0], c.Value[1]);
                    }
                    return t;
                case "sys.identity_columns":
                    t = Table(view, "object_id:int name seed_value:int increment_value:int");
                    foreach (DataRow c in columns.Select("ident = 1"))
                    {
                        t.Rows.Add(c["table"], c["name"], c["seed"], c["incr"]);
                    }
                    return t;
                case "sys.indexes":
                    t = Table(view, "object_id:int name index_id:int is_unique:int type_desc is_primary_key:int");
                    foreach (DataRow i in ds.Tables["indexes"].Rows)
                    {
                        t.Rows.Add(i["table"], i["name"], i["index_id"], i["unique"], (int)i["clustered"] == 1 ? "CLUSTERED" : "NONCLUSTERED", i["pk"]);
                    }
                    return t;
                case "sys.index_columns":
                    t = Table(view, "object_id:int index_id:int column_id:int key_ordinal:int is_descending_key:int");
                    foreach (DataRow i in ds.Tables["index_columns"].Rows)
                    {
                        t.Rows.Add(i["table"], i["index_id"], Column(ds, (int)i["table"], (string)i["col"])["colid"], i["ordinal"], i["descending"]);
                    }
                    return t;
                case "indexcolumns":
                    t = Table(view, "constraint_catalog constraint_schema constraint_name table_catalog table_schema table_name column_name ordinal_position:int index_name");
                    foreach (DataRow i in ds.Tables["index_columns"].Rows)
                    {
                        string name = (string)Find(ds, "indexes", "table = " + i["table"] + " and index_id = " + i["index_id"])["name"];
                        string table = (string)Find(ds, "objects", "id = " + i["table"])["name"];
                        t.Rows.Add(ds.DataSetName, "dbo", name, ds.DataSetName, "dbo", table, i["col"], i["ordinal"], name);
                    }
                    return t;
                case "sys.sql_modules":
                    t = Table(view, "object_id:int definition");
                    // Only views and procedures are listed, although functions are stored with
                    // their text, whereas SQL Server's sys.sql_modules also holds functions,
                    // triggers and other modules.
                    foreach (DataRow o in objects.Select("type = 'V' or type = 'P'"))
                    {
                        t.Rows.Add(o["id"], o["definition"]);
                    }
                    return t;
            }
            throw new SqlError(208, "Invalid object name '" + view + "'.");
        }

        // ---- SELECT ----

        private DataTable Query(QuerySpecification q)
        {
            List<string> aliases = new List<string>();
            List<DataTable> sources = new List<DataTable>();
            foreach (TableReference tr in q.FromClause == null ? new List<TableReference>() : q.FromClause.TableReferences)
            {
                NamedTableReference n = tr as NamedTableReference;
                // JOIN syntax is refused, unlike SQL Server; several comma-separated sources form
                // a cross product that WHERE then narrows.
                if (n == null) throw new SqlError(40000, "The SQL Server stand-in does not serve " + tr.GetType().Name + ".");
                SchemaObjectName o = n.SchemaObject;
                string schema = o.SchemaIdentifier == null ? "" : o.SchemaIdentifier.Value.ToLowerInvariant();
                // Only the catalog views that Catalog computes can be read; no table rows are
                // kept, so selecting from a user table ends in error 208.
                string view = (schema == "sys" || schema == "information_schema" ? schema + "." : "") + o.BaseIdentifier.Value.ToLowerInvariant();
                sources.Add(Catalog(o.DatabaseIdentifier != null ? o.DatabaseIdentifier.Value : session.Database, view));
                aliases.Add(n.Alias != null ? n.Alias.Value : o.BaseIdentifier.Value);
            }
            IEnumerable<DataRow[]> rows = new List<DataRow[]> { new DataRow[0] };
            foreach (DataTable s in sources)
            {
                rows = rows.SelectMany(r => s.Rows.Cast<DataRow>().Select(x => r.Concat(new[] { x }).ToArray())).ToList();
            }
            Func<DataRow[], bool> where = r => q.WhereClause == null || Test(q.WhereClause.SearchCondition, r, aliases);
            List<DataRow[]> kept = rows.Where(where).ToList();
            if (q.OrderByClause != null)
            {
                foreach (ExpressionWithSortOrder o in q.OrderByClause.OrderByElements.Reverse())
                {
                    Func<DataRow[], object> key = r => Eval(o.Expression, r, aliases);
                    kept = (o.SortOrder == SortOrder.Descending ? kept.OrderByDescending(key, Comparer.Instance) : kept.OrderBy(key, Comparer.Instance)).ToList();
                }
            }
            DataTable result = new DataTable();
            List<Func<DataRow[], object>> values = new List<Func<DataRow[], object>>();
            foreach (SelectElement e in q.SelectElements)
            {
                if (e is SelectStarExpression)
                {
                    for (int i = 0; i < sources.Count; i++)
                    {
                        foreach (DataColumn c in sources[i].Columns)
                        {
                            int at = i;
                            result.Columns.Add(c.ColumnName, c.DataType);
                            values.Add(r => r[at][c]);
                        }
                    }
                    continue;
                }
                SelectScalarExpression s = e as SelectScalarExpression;
                if (s == null) throw new SqlError(40000, "The SQL Server stand-in does not serve " + e.GetType().Name + ".");
                ColumnReferenceExpression cr = s.Expression as ColumnReferenceExpression;
                string name = s.ColumnName != null ? s.ColumnName.Value : cr != null ? cr.MultiPartIdentifier.Identifiers.Last().Value : "";
                DataColumn source = cr == null ? null : Resolve(cr, sources.Select(x => x.NewRow()).ToArray(), aliases).Table.Columns[cr.MultiPartIdentifier.Identifiers.Last().Value];
                bool isInt = source != null ? source.DataType == typeof(int) : s.Expression is IntegerLiteral
                    || (s.Expression is FunctionCall && ((FunctionCall)s.Expression).FunctionName.Value.Equals("object_id", StringComparison.OrdinalIgnoreCase));
                result.Columns.Add(result.Columns.Contains(name) ? "" : name, isInt ? typeof(int) : typeof(string));
                values.Add(r => Eval(s.Expression, r, aliases));
            }
            foreach (DataRow[] r in kept)
            {
                result.Rows.Add(values.Select(v => v(r)).ToArray());
            }
            return result;
        }

        private class Comparer : IComparer<object>
        {
            public static readonly Comparer Instance = new Comparer();

            public int Compare(object a, object b)
            {
                if (a is int && b is int) return ((int)a).CompareTo((int)b);
                return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static DataRow Resolve(ColumnReferenceExpression c, DataRow[] row, List<string> aliases)
        {
            IList<Identifier> ids = c.MultiPartIdentifier.Identifiers;
            string col = ids.Last().Value, alias = ids.Count > 1 ? ids[ids.Count - 2].Value : null;
            for (int i = 0; i < row.Length; i++)
            {
                if ((alias == null || alias.Equals(aliases[i], StringComparison.OrdinalIgnoreCase)) && row[i].Table.Columns.Contains(col)) return row[i];
            }
            throw new SqlError(207, "Invalid column name '" + col + "'.");
        }

        private object Eval(ScalarExpression e, DataRow[] row, List<string> aliases = null)
        {
            if (e is ColumnReferenceExpression && row != null)
                return Resolve((ColumnReferenceExpression)e, row, aliases)[((ColumnReferenceExpression)e).MultiPartIdentifier.Identifiers.Last().Value];
            if (e is StringLiteral) return ((StringLiteral)e).Value;
            // A literal outside the int range fails to parse and surfaces as error 50000, where
            // SQL Server types it as bigint or numeric.
            if (e is IntegerLiteral) return int.Parse(((IntegerLiteral)e).Value);
            if (e is NullLiteral) return DBNull.Value;
            if (e is ParenthesisExpression) return Eval(((ParenthesisExpression)e).Expression, row, aliases);
            if (e is VariableReference)
            {
                object v;
                if (!parameters.TryGetValue(((VariableReference)e).Name, out v)) throw new SqlError(137, "Must declare the scalar variable \"" + ((VariableReference)e).Name + "\".");
                return v;
            }
            FunctionCall f = e as FunctionCall;
            string fn = f == null ? "" : f.FunctionName.Value.ToLowerInvariant();
            DataSet ds = Db(session.Database);
            if (fn == "object_id" && f.Parameters.Count == 1)
            {
                object name = Eval(f.Parameters[0], row, aliases);
                // Only the last dotted part is matched, with brackets trimmed, so 'db.dbo.[T]'
                // looks up T and the database and schema parts are ignored, unlike SQL Server.
                DataRow o = name == DBNull.Value ? null : Find(ds, "objects", "name = " + Q(name.ToString().Split('.').Last().Trim('[', ']')));
                return o == null ? DBNull.Value : o["id"];
            }
            if (fn == "col_name" && f.Parameters.Count == 2)
            {
                DataRow c = Find(ds, "columns", "table = " + Convert.ToInt32(Eval(f.Parameters[0], row, aliases)) + " and colid = " + Convert.ToInt32(Eval(f.Parameters[1], row, aliases)));
                return c == null ? DBNull.Value : c["name"];
            }
            throw new SqlError(40000, "The SQL Server stand-in does not serve the expression " + Text(e) + ".");
        }

        private bool Test(BooleanExpression b, DataRow[] row, List<string> aliases)
        {
            if (b is BooleanParenthesisExpression) return Test(((BooleanParenthesisExpression)b).Expression, row, aliases);
            if (b is BooleanNotExpression) return !Test(((BooleanNotExpression)b).Expression, row, aliases);
            if (b is BooleanIsNullExpression)
                return (Eval(((BooleanIsNullExpression)b).Expression, row, aliases) == DBNull.Value) != ((BooleanIsNullExpression)b).IsNot;
            if (b is BooleanBinaryExpression)
            {
                BooleanBinaryExpression x = (BooleanBinaryExpression)b;
                return x.BinaryExpressionType == BooleanBinaryExpressionType.And
                    ? Test(x.FirstExpression, row, aliases) && Test(x.SecondExpression, row, aliases)
                    : Test(x.FirstExpression, row, aliases) || Test(x.SecondExpression, row, aliases);
            }
            BooleanComparisonExpression c = b as BooleanComparisonExpression;
            // Only = is served; <, <>, LIKE, IN and the rest end in error 40000 rather than being
            // evaluated as SQL Server would.
            if (c != null && c.ComparisonType == BooleanComparisonType.Equals)
                return Same(Eval(c.FirstExpression, row, aliases), Eval(c.SecondExpression, row, aliases));
            throw new SqlError(40000, "The SQL Server stand-in does not serve the condition " + Text(b) + ".");
        }

        /// <summary>= as SQL Server compares: NULL equals nothing, text without regard to case or trailing blanks.</summary>
        private static bool Same(object a, object b)
        {
            if (a == null || b == null || a == DBNull.Value || b == DBNull.Value) return false;
            // Both sides compare as text, so 1 = '01' is false here, whereas SQL Server converts
            // the string to int and finds them equal; case is ignored ordinally rather than by
            // collation.
            return string.Equals(a.ToString().TrimEnd(), b.ToString().TrimEnd(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
