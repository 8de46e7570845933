/*
 * Drives the update program's own classes (mainFrm, createTmpDB, updateDataBase, SqlDB, SqlData,
 * AppConfig) against a SqlServerStandIn server that is started once on a free loopback port. xUnit
 * builds a new instance for each test, so each test gets a freshly created database with a random
 * name, and the program's config file is rewritten to point at it. Update repeats the program's
 * sequence: set up the live schema, back up, build temptrue from a script, bring the live database
 * in line with it, end temptrue's sessions and drop it. The helpers read columns, index columns
 * and module text back as plain strings, and Call reaches private methods by reflection.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using DataBaseUpdate;
using DataBaseUpdate.AppCode;
using Xunit;

// The settings file and temptrue are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The update's steps, run through the program's own classes in the order of mainFrm.createTempDBRun,
/// against the SQL Server stand-in, each test on a live database of its own (never the product's).
/// </summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// A static initialiser runs once for the class, so every test instance shares this server and
    /// port.
    /// </summary>
    private static readonly int Port = StartServer();
    /// <summary>
    /// The "N" format has no dashes, so the name (for example live1a2b3c4d) can be used unquoted in
    /// CREATE DATABASE.
    /// </summary>
    private readonly string live = "live" + Guid.NewGuid().ToString("N").Substring(0, 8);
    private readonly string target;
    private readonly string source;
    /// <summary>
    /// The constructor saves this path under scriptpath, and CreateTempTrue writes each test's
    /// script to it.
    /// </summary>
    private readonly string scriptPath = Path.Combine(Path.GetTempPath(), "temptrue.sql");
    /// <summary>
    /// Dispose deletes this file, so a file one test writes is gone before the next test starts.
    /// </summary>
    private readonly string handwritePath = Path.Combine(Application.StartupPath, "handwrite.txt");
    /// <summary>
    /// One form for each test, handed to createTmpDB, updateDataBase and SqlDB, and disposed in
    /// Dispose.
    /// </summary>
    private readonly mainFrm frm = new mainFrm();

    public UpdateTests()
    {
        target = "Data Source=127.0.0.1," + Port + ";Initial Catalog=" + live + ";User ID=sa;Password=sa";
        // Same server and login with only the catalog swapped, for example Initial
        // Catalog=live1a2b3c4d becomes Initial Catalog=temptrue.
        source = target.Replace(live, "temptrue");
        // AppConfig appends the file name to BaseDirectory, which has no trailing separator in the test host.
        string config = AppDomain.CurrentDomain.BaseDirectory + "DataBaseUpdate.exe.config";
        // The file is copied only when it is not already at the path AppConfig will compute.
        if (!File.Exists(config)) File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataBaseUpdate.exe.config"), config);
        AppConfig.SaveConfig("dbconection", target);
        AppConfig.SaveConfig("dbname", live);
        AppConfig.SaveConfig("host", "127.0.0.1," + Port);
        AppConfig.SaveConfig("scriptpath", scriptPath);
        Directory.CreateDirectory(Path.Combine(Application.StartupPath, "log"));
        // The connection goes through master because the new database does not exist yet, so
        // target's catalog could not be opened.
        Exec(target.Replace(live, "master"), "CREATE DATABASE " + live);
    }

    public void Dispose()
    {
        File.Delete(handwritePath);
        frm.Dispose();
    }

    private static int StartServer()
    {
        // Binding to port 0 lets the OS pick a free port, which is read and released before the
        // server binds it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        new SqlServerStandIn.Server(AppDomain.CurrentDomain.BaseDirectory).Start(port);
        return port;
    }

    private static void Exec(string connection, string sql)
    {
        using (SqlConnection c = new SqlConnection(connection))
        {
            c.Open();
            new SqlCommand(sql, c).ExecuteNonQuery();
        }
    }

    private DataTable Query(string sql)
    {
        return new SqlData(target).GetDataTable(sql);
    }

    private createTmpDB CreateTempTrue(string script)
    {
        File.WriteAllText(scriptPath, script);
        // The program's form is shown, so its handle exists for the status updates.
        IntPtr handle = frm.Handle;
        updateDataBase.killConnection("temptrue");
        // The sessions that killConnection ended stay in the client's pool.
        SqlConnection.ClearAllPools();
        createTmpDB createTmpDb = new createTmpDB(frm);
        createTmpDb.SourceConnection = source;
        createTmpDb.TargetConnection = target;
        // The instance is returned so callers can read status or later call dropTmpDb.
        createTmpDb.createTempDB();
        return createTmpDb;
    }

    /// <summary>Backs up, builds temptrue, updates the live database and cleans up, as createTempDBRun does.</summary>
    private void Update(string script, params string[] liveSql)
    {
        // The live schema is created before the backup, so the backup holds the state that existed
        // before the update.
        foreach (string sql in liveSql) Exec(target, sql);
        updateDataBase.DbBackup(live);
        createTmpDB createTmpDb = CreateTempTrue(script);
        updateDataBase updateDb = new updateDataBase(frm);
        updateDb.SourceConnection = source;
        updateDb.TargetConnection = target;
        // Column 0 of each row from getDBTableList is a table name, so MTb lists temptrue's tables
        // after the script built them, as an ArrayList of objects.
        updateDb.MTb = new ArrayList(new SqlDB(frm).getDBTableList(source).Rows.Cast<DataRow>().Select(r => r[0]).ToList());
        updateDb.updateDatabase();
        // temptrue's sessions are ended first, because SQL Server will not drop a database that
        // still has connections.
        updateDataBase.killConnection("temptrue");
        createTmpDb.dropTmpDb();
    }

    private string Columns(string table)
    {
        // Each column becomes its non-null values joined by spaces: a nullable varchar(20)
        // defaulting to ('x') gives "name varchar 20 YES ('x')", and an int NOT NULL gives "id int
        // 10 0 NO" because it has precision and scale but no maximum length.
        return string.Join("; ", Query("SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE, COLUMN_DEFAULT "
            + "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '" + table + "' ORDER BY ORDINAL_POSITION").Rows.Cast<DataRow>()
            .Select(r => string.Join(" ", r.ItemArray.Where(v => v != DBNull.Value))));
    }

    private string IndexColumns(string table)
    {
        using (SqlConnection c = new SqlConnection(target))
        {
            c.Open();
            // The restrictions are catalog (any), owner dbo and the table name; the "index:column"
            // pairs are sorted so the server's row order does not matter.
            return string.Join(", ", c.GetSchema("IndexColumns", new[] { null, "dbo", table }).Rows.Cast<DataRow>()
                .Select(r => r["index_name"] + ":" + r["column_name"]).OrderBy(s => s));
        }
    }

    private string Definition(string name)
    {
        // Only the first row is read; the name must exist or Rows[0] throws.
        return (string)Query("SELECT definition FROM sys.sql_modules WHERE object_id = OBJECT_ID('" + name + "')").Rows[0][0];
    }

    private static object Call(object target, string method, params object[] args)
    {
        // Only non-public instance methods are searched, and the result comes back boxed, so
        // Assert.Equal(0, ...) compares boxed ints.
        return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
    }

    [Fact]
    public void CheckRefusesADatabaseWithoutTheProductTable()
    {
        Exec(target, "CREATE TABLE HR_Other (id int)");
        // The form's private targetConnection is pointed at a live database whose only table is
        // HR_Other.
        typeof(mainFrm).GetField("targetConnection", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(frm, target);

        // checkRalnotix returns 0 for this database.
        Assert.Equal(0, Call(frm, "checkRalnotix"));
    }

    [Fact]
    public void BackupIsWrittenAndRestoreBringsADroppedTableBack()
    {
        Exec(target, "CREATE TABLE Kept (id int)");
        Assert.True(updateDataBase.DbBackup(live));
        Exec(target, "DROP TABLE Kept");

        Assert.True(updateDataBase.DbRestore(live));
        // A database that does not exist makes both backup and restore report false.
        Assert.False(updateDataBase.DbBackup("missing"));
        Assert.False(updateDataBase.DbRestore("missing"));

        // The server was started with BaseDirectory, and the backup lands in its disk/c folder,
        // named after the database.
        Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "disk", "c", live + ".bak")));
        // With a table name, getDBTableList returns a count, and 1 here means the dropped table
        // came back.
        Assert.Equal(1, new SqlDB().getDBTableList(target, "Kept"));
    }

    [Fact]
    public void TempTrueIsBuiltFromTheScriptAndAFailingBatchLeavesItEmpty()
    {
        CreateTempTrue("CREATE TABLE A (id int)\r\nGO\r\nCREATE TABLE B (id int)\r\nGO\r\n");
        // Both tables exist, so the script was run as the two batches separated by GO.
        Assert.Equal(new[] { "A", "B" }, new SqlDB().getDBTableList(source).Rows.Cast<DataRow>().Select(r => (string)r[0]).OrderBy(n => n));
        Assert.Equal(0, XpCmdShellInUse());

        bool shown = false;
        createTmpDB failed;
        // A Windows Forms timer ticks through the message loop that the modal failure box keeps
        // pumping, so every 200 ms it closes each open form other than frm.
        using (Timer closer = new Timer { Interval = 200, Enabled = true })
        {
            // Closes the failure message as a user would.
            closer.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != frm).ToList())
                {
                    shown = true;
                    box.Close();
                }
            };
            // The second batch creates A again and fails.
            failed = CreateTempTrue("CREATE TABLE A (id int)\r\nGO\r\nCREATE TABLE A (id int)\r\nGO\r\n");
        }
        // The failed build leaves temptrue with no tables and status false.
        Assert.Empty(new SqlDB().getDBTableList(source).Rows);
        Assert.False(failed.status);
        Assert.True(shown);
    }

    private int XpCmdShellInUse()
    {
        return (int)Query("SELECT value_in_use FROM sys.configurations WHERE name = 'xp_cmdshell'").Rows[0][0];
    }

    [Fact]
    public void MissingTableIsCreatedWithItsColumnsAndKey()
    {
        // The live database has no table N, so the update creates it.
        Update("CREATE TABLE N (id int IDENTITY (1, 1) NOT NULL, name varchar (20) NULL DEFAULT ('x'), amount numeric (10, 2) NOT NULL, CONSTRAINT PK_N PRIMARY KEY (id))\r\nGO\r\n");

        // The identity, nullability, default and numeric precision and scale all come through to
        // the live table.
        Assert.Equal("id int 10 0 NO; name varchar 20 YES ('x'); amount numeric 10 2 NO", Columns("N"));
        Assert.Equal("PK_N:id", IndexColumns("N"));
        Assert.Equal("id", Query("SELECT name FROM sys.identity_columns WHERE object_id = OBJECT_ID('N')").Rows[0][0]);
    }

    [Fact]
    public void ColumnsAreAddedWithDefaultAndAlteredWithTheirIndexMadeAgain()
    {
        // The live T starts with id as smallint and code as varchar(10), and has no flag or note
        // columns.
        Update("CREATE TABLE T (id int NOT NULL, code varchar (30) NULL, flag int NULL DEFAULT (0), note nvarchar (40) NULL, CONSTRAINT PK_T PRIMARY KEY (id))\r\nGO\r\nCREATE INDEX IX_T_code ON T (code)\r\nGO\r\n",
            "CREATE TABLE T (id smallint NOT NULL, code varchar (10) NULL, CONSTRAINT PK_T PRIMARY KEY (id))", "CREATE INDEX IX_T_code ON T (code)");

        Assert.Equal("id int 10 0 NO; code varchar 30 YES; flag int 10 0 YES ((0)); note nvarchar 40 YES", Columns("T"));
        // IX_T_code still covers code after code was widened, and the primary key is kept.
        Assert.Equal("IX_T_code:code, PK_T:id", IndexColumns("T"));
    }

    [Fact]
    public void ViewsAreMadeAgainFromTempTrue()
    {
        // The live V selects only id, while temptrue's V also selects name.
        Update("CREATE TABLE A (id int, name varchar (10))\r\nGO\r\nCREATE VIEW V AS SELECT id, name FROM A\r\nGO\r\n",
            "CREATE TABLE A (id int, name varchar (10))", "CREATE VIEW V AS SELECT id FROM A");

        Assert.Equal("CREATE VIEW V AS SELECT id, name FROM A", Definition("V"));
    }

    [Fact]
    public void ProceduresAreMadeAgainFromTempTrue()
    {
        // F exists only in the script, and the live P returns 1 where temptrue's returns 2.
        Update("CREATE FUNCTION F () RETURNS int AS BEGIN RETURN 1 END\r\nGO\r\nCREATE PROCEDURE P AS SELECT 2\r\nGO\r\n", "CREATE PROCEDURE P AS SELECT 1");

        Assert.Equal("CREATE PROCEDURE P AS SELECT 2", Definition("P"));
    }

    [Fact]
    public void HandwrittenScriptRunsAgainstTheLiveDatabase()
    {
        // The file is written beside the program before Update runs.
        File.WriteAllText(handwritePath, "CREATE TABLE H (id int)\r\nGO\r\n");

        Update("CREATE TABLE A (id int)\r\nGO\r\n");

        Assert.Equal(1, new SqlDB().getDBTableList(target, "H"));
    }

    [Fact]
    public void CleanUpDropsTempTrueAndEndsItsSessions()
    {
        Update("CREATE TABLE A (id int)\r\nGO\r\n");

        Assert.Empty(Query("select * From master.dbo.sysdatabases where name='temptrue'").Rows);
        // The filter keeps only sp_who rows whose dbname is temptrue.
        Assert.Empty(Query("EXEC sp_who").Select("dbname = 'temptrue'"));
        Assert.Equal(0, XpCmdShellInUse());
    }

    [Fact]
    public void ExecuteSqlFileSplitsOnlyOnLinesThatAreExactlyGo()
    {
        string file = Path.Combine(Path.GetTempPath(), "batches.sql");
        // The blank line before GO does not stop the split, and the last batch runs without a
        // trailing GO.
        File.WriteAllText(file, "CREATE TABLE A (id int)\r\n\r\nGO\r\nCREATE TABLE B (id int)");
        Assert.True(new SqlDB().ExecuteSqlFile(file, target));
        // Neither lowercase "go" nor "GO " with a trailing space counts as a separator, so the
        // text goes to the server as one batch, which fails.
        File.WriteAllText(file, "CREATE TABLE C (id int)\r\ngo\r\nCREATE TABLE D (id int)\r\nGO \r\n");
        Assert.False(new SqlDB().ExecuteSqlFile(file, target));

        // getDBTableList counts 1 for A and B and 0 for C and D.
        Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { "A", "B", "C", "D" }.Select(t => new SqlDB().getDBTableList(target, t)));
    }

    [Fact]
    public void MatchFieldFindsNoChangeInEqualColumnsOnly()
    {
        Exec(target, "CREATE TABLE T (a int NULL, b int NULL)");
        DataRow[] rows = SchemaColumns(target, "T");
        updateDataBase update = new updateDataBase(frm);

        // Column a against a fresh read of itself gives "", while a against b gives text
        // describing a change.
        Assert.Equal("", Call(update, "matchField", rows[0], SchemaColumns(target, "T")[0]));
        Assert.NotEqual("", Call(update, "matchField", rows[0], rows[1]));
    }

    private static DataRow[] SchemaColumns(string connection, string table)
    {
        using (SqlConnection c = new SqlConnection(connection))
        {
            c.Open();
            // An empty filter selects every row, sorted by ordinal_position.
            return c.GetSchema("Columns", new[] { null, "dbo", table }).Select("", "ordinal_position");
        }
    }

    [Fact]
    public void CreateUpdateSqlWritesEachForm()
    {
        // The default is given the name DF_T_code so the alter form can drop it by that name.
        Exec(target, "CREATE TABLE T (code varchar (10) CONSTRAINT DF_T_code DEFAULT ('a'), n numeric (9, 2) NOT NULL, d datetime NULL, "
            + "w nvarchar (20) NULL, c nchar (4) NULL, p decimal (7, 3) NULL, b varbinary (16) NULL)");
        DataRow[] t = SchemaColumns(target, "T");
        updateDataBase update = new updateDataBase(frm);
        update.TargetConnection = target;

        // Statements are joined with '|', and the default is added as a separate statement WITH
        // VALUES after the column is added.
        Assert.Equal("ALTER TABLE T ADD code varchar (10) COLLATE Chinese_PRC_CI_AS  NULL |ALTER TABLE T add DEFAULT('a') FOR code WITH VALUES",
            Call(update, "createUpdateSql", t[0], "ADD"));
        // For alter column, the named default is dropped first, then the column is altered, then
        // the default is added again.
        Assert.Equal("Alter table T drop constraint DF_T_code|ALTER TABLE T alter column code varchar (10) COLLATE Chinese_PRC_CI_AS  NULL |ALTER TABLE T add DEFAULT('a') FOR code WITH VALUES",
            Call(update, "createUpdateSql", t[0], "alter column"));
        // numeric is written as (9,2) with no space and no COLLATE clause.
        Assert.Equal("ALTER TABLE T alter column n numeric (9,2)  NOT NULL ", Call(update, "createUpdateSql", t[1], "alter column"));
        Assert.Equal("ALTER TABLE T ADD d datetime NULL ", Call(update, "createUpdateSql", t[2], "ADD"));
        // Only the ADD prefix is cut off, so just the column clause is compared: the character
        // types carry COLLATE, while decimal and varbinary do not.
        Assert.Equal(new[] { "w nvarchar (20) COLLATE Chinese_PRC_CI_AS  NULL ", "c nchar (4) COLLATE Chinese_PRC_CI_AS NULL ", "p decimal (7,3)  NULL ", "b varbinary (16)  NULL " },
            t.Skip(3).Select(r => ((string)Call(update, "createUpdateSql", r, "ADD")).Substring("ALTER TABLE T ADD ".Length)));
    }
}
