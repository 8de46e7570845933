/*
 * Brings a target SQL Server database's schema into line with a source, using SQL-DMO scripting
 * and ADO.NET schema queries, and also offers static backup, restore and session-kill helpers.
 * updateDatabase connects oServer with the host, user and password from AppConfig, then updates
 * tables, views and stored procedures in that order and runs the hand-written script last; every
 * object script is read through oServer from database temptrue, so the scripting helpers need that
 * connection. Tables named in mTb are either created whole from a script or compared column by
 * column with the source, and a changed column has its indexes and primary key dropped and rebuilt
 * around the change. Views and procedures are dropped on the target and recreated by running
 * scripts through log\tmpfile.txt. Progress goes to frm's status labels through Invoke.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Collections;
using SQLDMO;

namespace DataBaseUpdate.AppCode
{
    internal class updateDataBase
    {
        private bool threadFlag = true;

        /// <summary>
        /// Both are ADO.NET connection strings: the source is only read, for lists of views,
        /// procedures, columns and index columns, while every DROP, ALTER and script run goes to
        /// the target.
        /// </summary>
        private string sourceConnection = "";
        private string targetConnection = "";
        /// <summary>
        /// Form whose status labels show progress and which is handed to SqlDB; only the
        /// constructor taking mainFrm sets it.
        /// </summary>
        private mainFrm frm;
        private ArrayList mTb; //要更新的数据表
        /// <summary>
        /// Assigned and connected only in updateDatabase, and every get...Script helper reads
        /// objects through it, so those helpers cannot run before updateDatabase has connected.
        /// </summary>
        private SQLDMO.SQLServer oServer; //用于取得建表脚本


        /// <summary>
        /// Leaves frm null, so an instance built this way suits only members that never touch frm,
        /// such as the connection properties and the static helpers.
        /// </summary>
        public updateDataBase()
        {
        }

        public bool ThreadFlag
        {
            get { return threadFlag; }
            set { threadFlag = value; }
        }
        public string SourceConnection
        {
            get { return sourceConnection; }
            set { sourceConnection = value; }
        }


        public updateDataBase(mainFrm mfrm)
        {
            frm = mfrm;
        }

        public string TargetConnection
        {
            get { return targetConnection; }
            set { targetConnection = value; }
        }
        public ArrayList MTb
        {
            get { return mTb; }
            set { mTb = value; }
        }
        /// <summary>
        /// Order matters: tables are brought up to date before views and procedures are recreated,
        /// and the hand-written script runs last against the finished schema. mTb and both
        /// connection strings must be set first, and the SQL-DMO login uses the AppConfig host,
        /// user and password rather than either connection string.
        /// </summary>
        public void updateDatabase()
        {
            string host, user, pass;
            host = AppConfig.ConfigGetValue("host");
            user = AppConfig.ConfigGetValue("user");
            pass = AppConfig.ConfigGetValue("password");
            oServer = new SQLServerClass();
            oServer.Connect(host, user, pass); //登录服务器
            updateTables(mTb);             //更新数据表
            updateViews();                 //更新视图
            updateProcedure();             //更新存储过程
            //最后进行手工脚本
            runUpdateSqlScript();
            oServer.DisConnect();
            
        }
        /// <summary>
        /// Runs handwrite.txt from the application folder against the target through SqlDB; being
        /// public, it can also be called on its own outside updateDatabase.
        /// </summary>
        public void runUpdateSqlScript()
        {

            string strFile = Application.StartupPath + "\\handwrite.txt";
            SqlDB ms = new SqlDB(frm);
            ms.ExecuteSqlFile(strFile, targetConnection);

        }
        /// <summary>
        /// For each view listed in the source's sysobjects, drops that name on the target, scripts
        /// the view from temptrue into the temp file and runs that file on the target, with status
        /// labels marking start and end.
        /// </summary>
        public void updateViews()
        {
            frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel1.Text  = "开始更新数据库视图"; });
            // row[0] below is the name column of sysobjects; a null or empty list skips the loop,
            // so only the status labels change.
            DataTable mDt = getViewList(sourceConnection);
            SqlData ms = new SqlData(targetConnection);
            string updateSql;
            if (mDt != null && mDt.Rows.Count > 0)
            {
                foreach (DataRow row in mDt.Rows)
                {
                    updateSql = "drop view " + row[0].ToString();
                    //先删除旧的视图
                    ms.ExecuteDataBase(updateSql);
                    //创建新的视图.并运行新的视图脚本
                    getCreateViewScript(row[0].ToString());
                    // This file is run right after getCreateViewScript passed the view's script to
                    // writeLog.WriteTmpFile, so the scripting call must stay before it.
                    string strFile = Application.StartupPath + "\\log\\tmpfile.txt";
                    SqlDB msa = new SqlDB(frm);
                    msa.ExecuteSqlFile(strFile, targetConnection);

                }
            }

            frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel1.Text = "完成视图更新"; });

        }
        /// <summary>
        /// Same drop-then-recreate pattern as updateViews, driven by the "Procedures" schema
        /// collection of the source, limited to schema dbo and to procedures.
        /// </summary>
        public void updateProcedure()
        {
            frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel1.Text = "开始更新数据库存储过程"; });
            DataTable mDt = getProcedureList(sourceConnection);
            SqlData ms = new SqlData(targetConnection);
            string updateSql;
            if (mDt != null && mDt.Rows.Count > 0)
            {
                foreach (DataRow row in mDt.Rows)
                {
                    // The drop uses the specific_name column, while the scripting call below reads
                    // the row's third column by position.
                    updateSql = "drop procedure  " + row["specific_name"].ToString();
                    //先删除旧的存储过程
                    ms.ExecuteDataBase(updateSql);
                    //创建新的存储过程.并运行新的存储过程脚本
                    getCreateProcedureScript(row[2].ToString());
                    string strFile = Application.StartupPath + "\\log\\tmpfile.txt";
                    SqlDB msa = new SqlDB(frm);
                    msa.ExecuteSqlFile(strFile, targetConnection);

                }
            }

            frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel1.Text = "存储过程更新完成"; });

        }
        /// <summary>
        /// Walks mTblist in order and shows each name in toolStripStatusLabel2. A table the target
        /// lacks is created whole from its temptrue script; a table it has is compared column by
        /// column with the source, and only differences are applied.
        /// </summary>
        public void updateTables(ArrayList mTblist)
        {
            SqlDB ms = new SqlDB();
            frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel1.Text = "开始更新数据表"; });
            for (int i = 0; i < mTblist.Count; i++)
            {
                string tableName = mTblist[i].ToString();
                frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel2.Text = tableName; });

                // A result of 0 is taken as the table being absent from the target; any other
                // value sends the table to the column comparison.
                int isTable = ms.getDBTableList(targetConnection, tableName);
                if (isTable == 0)  //建立新表
                {
                    string mStr = getCreateTableScript(tableName);
                    writeLog.WriteLog("新增表：" + tableName);
                    //去掉换行
                    SqlData client = new SqlData(targetConnection);
                    // Line breaks are removed so the script runs as one statement batch; for
                    // example a script ending in ")\r\nGO" becomes "...)GO", and the check below
                    // cuts that final GO, which is a client batch separator rather than T-SQL.
                    string updateSql = mStr.Replace("\r\n\t", "").Replace("\r\n", "");
                    if (updateSql.Substring(updateSql.Length - 2, 2) == "GO")
                    {
                        updateSql = updateSql.Substring(0, updateSql.Length - 2);
                    }
                    //更新sql
                    writeLog.WriteLog(mStr);
                    client.ExecuteDataBase(updateSql);
                }
                else //数据库存在同名的表,
                {
                    //然后起来进行字段对比
                    //取得两个表的字段列表
                    DataTable mtbNew = getFieldsList(sourceConnection, tableName);
                    // Both lists come from the Columns schema collection for schema dbo; the
                    // source list goes first because updateTablesFields treats it as the wanted
                    // state.
                    DataTable mtbOld = getFieldsList(targetConnection, tableName);
                    updateTablesFields(mtbNew, mtbOld);
                }
            }
            frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel1.Text = "表更新完成"; });
        }
        /// <summary>
        /// 如果字段是索引或者主键
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="fieldName"></param>
        private void dropTableIndexPK(string tableName, string fieldName)
        {

            SqlData client = new SqlData(targetConnection);

            // Rows are the target's index columns for this table filtered to fieldName, so each
            // index or key that includes the column appears once; a null from a failed query skips
            // the loop.
            DataRow[] dIndexPk = getPKIndexList(targetConnection, tableName, fieldName);

            if (dIndexPk != null && dIndexPk.Length > 0)
            {
                foreach (DataRow row in dIndexPk)
                {
                    //执行删除操作
                    string idxname = row["index_name"].ToString();
                    // The two-letter prefix picks the statement: IX names go to DROP INDEX, PK
                    // names to DROP CONSTRAINT, and an index with any other name is left on the
                    // table.
                    if (idxname.Substring(0, 2) == "IX")
                    {
                        dropIndex(tableName, targetConnection, idxname);
                    }
                    else if (idxname.Substring(0, 2) == "PK")
                    {
                        dropPK(tableName, targetConnection, idxname);
                    }
                }
            }

        }
        /// <summary>
        /// 如果字段是索引或者主键
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="fieldName"></param>
        private void createTableIndexPK(string tableName, string fieldName)
        {
            // Index and key scripts are read from database temptrue on the SQL-DMO server, the
            // same database the table, view and procedure scripts come from.
            string dbName = "temptrue";
            // Looked up in the source, so the indexes rebuilt for this column are those the source
            // has, whether or not the target had them before.
            DataRow[] dIndexPk = getPKIndexList(sourceConnection, tableName, fieldName);

            if (dIndexPk != null && dIndexPk.Length > 0)
            {
                foreach (DataRow row in dIndexPk)
                {
                    string idxname = row["index_name"].ToString();
                    string IdxScript = "";
                    //获得建立索引方法
                    if (idxname.Substring(0, 2) == "IX")
                    {
                        //建立索引方法
                        IdxScript = getCreateIndexScript(tableName, idxname, dbName);
                    }
                    else if (idxname.Substring(0, 2) == "PK")
                    {
                        //建立主键方法
                        IdxScript = getCreatePKScript(tableName, idxname, dbName);
                    }
                    //记录日志
                    writeLog.WriteLog(IdxScript);
                    writeLog.WriteTmpFile(IdxScript);
                    // Executes log\tmpfile.txt on the target right after the WriteTmpFile call
                    // above, so that call must stay first.
                    string strFile = Application.StartupPath + "\\log\\tmpfile.txt";
                    SqlDB ms = new SqlDB(frm);
                    ms.ExecuteSqlFile(strFile, targetConnection);

                }
            }

        }
        /// <summary>
        /// Scripts the dbo table of that name from database temptrue on the SQL-DMO server, not
        /// from sourceConnection, and converts the text with common.UTF8ToGB2312 before returning
        /// it.
        /// </summary>
        private string getCreateTableScript(string tableName)
        {

            string dbName = "temptrue";   //系统的一个库不删除就行
            SQLDMO._Database d = oServer.Databases.Item(dbName, "owner");
            SQLDMO._Table tbl = d.Tables.Item(tableName, "dbo"); //建立新表
            // The text is returned rather than written to the temp file, because updateTables runs
            // it directly through SqlData after stripping line breaks and a trailing GO.
            string mStr = tbl.Script(SQLDMO_SCRIPT_TYPE.SQLDMOScrpt_Default);
            //解决中文乱码的问题
            mStr = common.UTF8ToGB2312(mStr);
            return mStr;

        }
        /// <summary>
        /// 获取视图脚本
        /// </summary>
        /// <param name="viewName"></param>
        /// <returns></returns>
        private string getCreateViewScript(string viewName)
        {

            string dbName = "temptrue";   //系统的一个库不删除就行
            SQLDMO._Database d = oServer.Databases.Item(dbName, "owner");
            SQLDMO._View view = d.Views.Item(viewName, "dbo"); //取得视图
            string mStr = view.Script(SQLDMO_SCRIPT_TYPE.SQLDMOScrpt_Default);
            //解决中文乱码的问题
            mStr = common.UTF8ToGB2312(mStr);
            // The script goes to the temp file that updateViews executes right after this call
            // returns.
            writeLog.WriteTmpFile(mStr);
            return mStr;

        }
        /// <summary>
        /// 创建存储过程
        /// </summary>
        /// <param name="proName"></param>
        /// <returns></returns>
        private string getCreateProcedureScript(string proName)
        {
            string dbName = "temptrue";   //系统的一个库不删除就行
            SQLDMO._Database d = oServer.Databases.Item(dbName, "owner");
            SQLDMO._StoredProcedure procedure = d.StoredProcedures.Item(proName, "dbo"); //取得存储过程
            string mStr = procedure.Script(SQLDMO_SCRIPT_TYPE.SQLDMOScrpt_Default);
            //解决中文乱码的问题
            mStr = common.UTF8ToGB2312(mStr);
            // Same handoff as for views: updateProcedure executes the temp file once this returns.
            writeLog.WriteTmpFile(mStr);
            return mStr;

        }
        /// <summary>
        /// 获取视图列表
        /// </summary>
        /// <returns></returns>
        private DataTable getViewList(string dbConnection)
        {
            // sysobjects rows of type 'v' are views; updateViews treats a null result the same as
            // an empty list.
            SqlData client = new SqlData(dbConnection);
            return client.GetDataTable("select  * from sysobjects where type='v'");
        }
        /// <summary>
        /// Restrictions in the Procedures collection are catalog, owner, name and type, so this
        /// asks for every dbo routine of type PROCEDURE in the connection's database. On any
        /// failure the error is logged and null returned, which updateProcedure treats as nothing
        /// to update.
        /// </summary>
        private DataTable getProcedureList(string dbConnection)
        {
            SqlConnection sc = new SqlConnection(dbConnection);
            try
            {
                sc.Open();
                //procedure_catalog	sysname	128
                //procedure_schema	sysname	128
                //procedure_name	sysname	128
                //procedure_type	int	4
                //procedure_definition	nvarchar	4000
                //created	datetime	8
                //last_altered	datetime	8
                return sc.GetSchema("Procedures", new string[] { null, "dbo", null, "PROCEDURE" });
            }
            catch (Exception e)
            {
                // Closing here as well as in finally does no harm, since SqlConnection.Close may
                // be called on a connection that is already closed.
                sc.Close();
                writeLog.WriteLog(e.ToString());
                return null;
            }
            finally
            {
                sc.Close();
            }
        }
        /// <summary>
        /// 取得表字段列表
        /// </summary>
        /// <param name="dbConnection">数据库链接</param>
        /// <param name="tableName">表名称</param>
        /// <returns></returns>
        private DataTable getFieldsList(string dbConnection, string tableName)
        {

            // Restrictions are catalog, owner and table, giving one row per column of
            // dbo.tableName; a table missing on that side yields an empty table, while a failure
            // is logged and returns null.
            SqlConnection sc = new SqlConnection(dbConnection);
            try
            {
                sc.Open();
                return sc.GetSchema("Columns", new string[] { null, "dbo", tableName });
            }
            catch (Exception e)
            {
                writeLog.WriteLog(e.ToString());
                return null;
            }
            finally
            {
                sc.Close();
            }
        }
        /// <summary>
        /// Joins ten column attributes with '|' into one comparison key, and DBNull values become
        /// empty text. For a nullable varchar(50) column Name in table T with no default, the key
        /// is T|Name||YES|varchar|50||||.
        /// </summary>
        private string getFieldStr(DataRow mrow)
        {
            string mstr = "";
            //@TABLE_NAME     sysname,                -- table name
            mstr = mstr + mrow["table_name"].ToString() + "|";
            //@COLUMN_NAME    sysname,                -- column name
            mstr = mstr + mrow["column_name"].ToString() + "|";
            //@COLUMN_DEFAULT nvarchar(4000) = NULL,  -- column default value
            mstr = mstr + mrow["column_default"].ToString() + "|";
            //IS_NULLABLE
            mstr = mstr + mrow["is_nullable"].ToString() + "|";
            //DATA_TYPE
            mstr = mstr + mrow["data_type"].ToString() + "|";
            //CHARACTER_MAXIMUM_LENGTH
            mstr = mstr + mrow["character_maximum_length"].ToString() + "|";
            //NUMERIC_PRECISION
            mstr = mstr + mrow["numeric_precision"].ToString() + "|";
            //NUMERIC_PRECISION_RADIX
            mstr = mstr + mrow["numeric_precision_radix"].ToString() + "|";
            //NUMERIC_SCALE
            mstr = mstr + mrow["numeric_scale"].ToString() + "|";
            //DATETIME_PRECISION
            mstr = mstr + mrow["datetime_precision"].ToString();
            return mstr;

        }
        /// <summary>
        /// 匹配字段
        /// </summary>
        /// <param name="newRow"></param>
        /// <param name="oldRow"></param>
        /// <returns></returns>
        private string matchField(DataRow newRow, DataRow oldRow)
        {
            // Two columns count as unchanged only when all ten attributes from getFieldStr match
            // as text, so a different default, length, nullability or type returns the source key,
            // which callers test only for being non-empty.
            string mstr = "", mstrOld = "";
            mstr = getFieldStr(newRow);
            mstrOld = getFieldStr(oldRow);
            if (mstr == mstrOld)
            {
                return "";
            }
            else
            {
                writeLog.WriteLog("有修改的字段：旧的" + mstrOld + "  新的：" + mstr);
                return mstr;
            }

        }
        /// <summary>
        /// Returns one or more statements joined by '|', which executeUpdate splits and runs in
        /// order. For "alter column" the order is: drop the old default, alter the column, add the
        /// new default. SQL Server refuses to alter a column that a default constraint still binds.
        /// For ADD there is no drop, because the column does not exist yet.
        /// </summary>
        private string createUpdateSql(DataRow mrow, string action)
        {
            // type picks the size suffix below; the statement is built from the source row, so the
            // target column takes on the source definition.
            string type = mrow["data_type"].ToString();
            //创建字段
            string updateSql = "ALTER TABLE " + mrow["Table_name"].ToString() + " " + action + " " + mrow["column_name"].ToString() + " "
                + mrow["data_type"].ToString();
            // Only varchar, char, numeric, varbinary and text (and their n and decimal forms) get
            // length, precision or collation added. Every other type, bit and datetime included,
            // gets its bare name.
            if (type == "varchar" || type == "nvarchar")
            {
                // For example, altering a nullable varchar(50) column Name in T gives ALTER TABLE
                // T alter column Name varchar (50) COLLATE Chinese_PRC_CI_AS  NULL.
                updateSql += " (" + mrow["character_maximum_length"].ToString() + ") COLLATE Chinese_PRC_CI_AS ";
            }
            else if (type == "numeric" || type == "decimal")
            {
                // A numeric(18,2) column gets (18,2), taken from numeric_precision and
                // numeric_scale.
                updateSql += " (" + mrow["numeric_precision"].ToString() + "," + mrow["numeric_scale"].ToString() + ") ";
            }
            else if (type == "int" || type == "image" || type == "text")
            {
                if (type == "text")
                    updateSql += " COLLATE Chinese_PRC_CI_AS ";
            }
            else if (type == "bit" || type == "datetime")
            {

            }
            else if (type == "char" || type == "nchar")
            {

                updateSql += " (" + mrow["character_maximum_length"].ToString() + ") COLLATE Chinese_PRC_CI_AS";
            }
            else if (type == "varbinary")
            {
                updateSql += " (" + mrow["character_maximum_length"].ToString() + ") ";
            }
            // NULL is written for nullable columns and NOT NULL for altered ones. A column that is
            // added gets no NOT NULL, as a table with rows refuses that without a default.
            if (mrow["is_nullable"].ToString().ToUpper() == "YES")
            {
                updateSql += " NULL ";
            }
            else if (action == "alter column")
            {
                updateSql += " NOT NULL ";
            }
            // Whether a source default exists decides if an add-default statement is appended; the
            // default text is used exactly as stored in column_default.
            if (mrow["column_default"].ToString().Length > 0)
            {
                if (action == "ADD")
                {
                    // For ADD the result is the column statement and then the add-default, e.g.
                    // for an int column Qty with default (0): ALTER TABLE T ADD Qty int NULL
                    // |ALTER TABLE T add DEFAULT(0) FOR Qty WITH VALUES.
                    updateSql = updateSql + "|" + createAddConstraint(mrow["table_name"].ToString(), mrow["column_name"].ToString(), mrow["column_default"].ToString());
                }
                else
                {
                    //先删除
                    string tmps = createDelConstraint(mrow["table_name"].ToString(), mrow["column_name"].ToString());
                    if (tmps.Length > 0)
                    {
                        // The drops are put in front so they run before the alter, giving the
                        // order drop default, alter column, add default.
                        updateSql = tmps + "|" + updateSql;
                    }
                    updateSql = updateSql + "|" + createAddConstraint(mrow["table_name"].ToString(), mrow["column_name"].ToString(), mrow["column_default"].ToString());

                }
            }
            else
            {
                //先删除
                string tmps = createDelConstraint(mrow["table_name"].ToString(), mrow["column_name"].ToString());
                // With no default in the source, any default the target column still has is
                // dropped before the alter; for ADD the column does not exist yet, so the lookup
                // finds nothing and the statement stands alone.
                if (tmps.Length > 0)
                {
                    updateSql = tmps + "|" + updateSql;
                }
            }
            return updateSql;

        }
        /// <summary>
        /// 修改字段时添加默认值
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="colName"></param>
        /// <param name="def"></param>
        /// <returns></returns>
        private string createAddConstraint(string tableName, string colName, string def)
        {
            // DEFAULT is followed directly by the stored default text, which SQL Server keeps in
            // brackets, so (0) gives DEFAULT(0).
            return "ALTER TABLE " + tableName + " add DEFAULT" + def + " FOR " + colName + " WITH VALUES";
        }
        /// <summary>
        /// 修改字段时先删除默认值
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="colName"></param>
        /// <returns></returns>
        private string createDelConstraint(string tableName, string colName)
        {
            string delStr = "";
            string sql;
            // Finds default constraints bound to the column on the target: syscolumns.cdefault
            // holds the id of the column's default object and sysobjects supplies its name. Single
            // quotes in the names are doubled so they stay inside the string literals.
            sql = "select b.name from syscolumns a,sysobjects b where a.id=object_id('" + tableName.Replace("'", "''") + "')  and b.id=a.cdefault and a.name='" + colName.Replace("'", "''") + "'";
            SqlData client = new SqlData(targetConnection);
            DataTable mt = client.GetDataTable(sql);
            if (mt != null && mt.Rows.Count > 0)
            {
                foreach (DataRow row in mt.Rows)
                {
                    sql = "Alter table " + tableName + " drop constraint " + row[0].ToString();
                    delStr = delStr + sql + "|";
                }
                // Drops the trailing '|', so two rows would give Alter table T drop constraint
                // DF_1|Alter table T drop constraint DF_2; no rows gives an empty string, which
                // createUpdateSql takes as nothing to drop.
                delStr = delStr.Substring(0, delStr.Length - 1);
            }
            else
            {
                delStr = "";
            }
            return delStr;
        }
        /// <summary>
        /// 更新表的字段
        /// </summary>
        /// <param name="newTb">最新的表字段结果</param>
        /// <param name="oldTb">旧的表字段结果</param>
        private void updateTablesFields(DataTable newTb, DataTable oldTb)
        {
            // Only source columns are walked, so a column that exists only on the target is left
            // as it is. A changed column is handled as drop its indexes and keys, alter, then
            // rebuild them from the source, since SQL Server refuses to alter a column that an
            // index or primary key uses.
            foreach (DataRow row in newTb.Rows)
            {
                string name = row["column_name"].ToString();
                // DataTable.Select filter syntax with the name in single quotes; matching follows
                // the table's CaseSensitive setting, which is false by default.
                DataRow[] mDr = oldTb.Select("column_name = '" + name + "'");
                if (mDr != null && mDr.Length > 0)//字段存在
                {
                    // Only the first match is compared; an empty return means nothing differs, and
                    // the column is skipped.
                    string mStr = matchField(row, mDr[0]);
                    if (mStr.Length > 0)
                    {
                        //如果存在修改字段主键等，先删除后修复
                        dropTableIndexPK(row["table_name"].ToString(), name);
                        string updateSql = createUpdateSql(row, "alter column");
                        writeLog.WriteLog(updateSql);
                        executeUpdate(updateSql);
                        createTableIndexPK(row["table_name"].ToString(), name);
                       
                    }


                }
                else   //不存在字段
                {
                    //新建字段
                    string updateSql = createUpdateSql(row, "ADD");
                    writeLog.WriteLog(updateSql);
                    executeUpdate(updateSql);
                    // A new column has no index to drop, so only the rebuild runs, adding any
                    // source index or key that covers it.
                    createTableIndexPK(row["table_name"].ToString(), name);
                   


                }
            }
        }
        /// <summary>
        /// 执行更新操作
        /// </summary>
        /// <param name="updateSql"></param>
        private void executeUpdate(string updateSql)
        {
            // Runs each '|'-separated piece as its own statement in the order createUpdateSql
            // placed them; a string with no '|' runs as a single statement.
            SqlData msClient = new SqlData(targetConnection);
            //修复时先执行修改字段的默认值
           
            string[] sqlArr = updateSql.Split('|');

            for (int k = 0; k < sqlArr.Length; k++)
            {
                msClient.ExecuteDataBase(sqlArr[k]);
            }
        }

        /// <summary>
        /// Drops a primary key by constraint name on the given connection and returns the SqlData
        /// result; dropTableIndexPK passes the target connection.
        /// </summary>
        private bool dropPK(string tableName, string dbConnection, string pkName)
        {
            //删除主键索引

            string sql = "alter table " + tableName + " drop constraint " + pkName;
            writeLog.WriteLog(sql);
            SqlData msClient = new SqlData(dbConnection);
            return msClient.ExecuteDataBase(sql);

        }
        private bool dropIndex(string tableName, string dbConnection, string indexName)
        {

            // Uses the table.index form of DROP INDEX, for example drop index T.IX_T_Name.
            string dropScript = "drop index " + tableName + "." + indexName;
            writeLog.WriteLog(dropScript);
            SqlData msClient = new SqlData(dbConnection);

            return msClient.ExecuteDataBase(dropScript);


        }
        /// <summary>
        /// Scripts one index of the dbo table by name from database dbName with default options,
        /// writes it to the temp file and returns it; createTableIndexPK then logs it, writes it
        /// again and runs the file.
        /// </summary>
        private string getCreateIndexScript(string tableName, string indexName, string dbName)
        {


            SQLDMO._Database d = oServer.Databases.Item(dbName, "owner");
            SQLDMO._Table tbl = d.Tables.Item(tableName, "dbo"); //取得表
            //索引
            SQLDMO._Index idx = tbl.Indexes.Item(indexName);
            //索引脚本
            string idxSql = idx.Script(SQLDMO_SCRIPT_TYPE.SQLDMOScrpt_Default);
            idxSql = common.UTF8ToGB2312(idxSql);
            writeLog.WriteTmpFile(idxSql);
            return idxSql;
        }
        /// <summary>
        /// The script comes from the table's PrimaryKey object, looked up by table; the temp-file
        /// handoff is the same as in getCreateIndexScript.
        /// </summary>
        private string getCreatePKScript(string tableName, string PKName, string dbName)
        {
            SQLDMO._Database d = oServer.Databases.Item(dbName, "owner");
            SQLDMO._Table tbl = d.Tables.Item(tableName, "dbo"); //取得表
            //主键
            SQLDMO._Key key = tbl.PrimaryKey;
            //索引脚本
            string idxSql = key.Script(SQLDMO_SCRIPT_TYPE.SQLDMOScrpt_Default);
            idxSql = common.UTF8ToGB2312(idxSql);
            writeLog.WriteTmpFile(idxSql);
            return idxSql;
        }
        /// <summary>
        /// 检索表的索引，主键，外键
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private DataRow[] getPKIndexList(string dbConnection, string tableName, string fieldName)
        {
            // IndexColumns restrictions here are catalog, owner and table, giving one row per
            // column of each index on dbo.tableName; the Select below keeps only rows for
            // fieldName, and a failure is logged and returns null.
            SqlConnection sc = new SqlConnection(dbConnection);
            try
            {
                sc.Open();
                //@TABLE_CATALOG  sysname,                 -- qualifier or 'current db' if NULL.
                //@TABLE_SCHEMA   sysname, 
                //@TABLE_NAME     sysname, 
                //@INDEX_NAME     sysname,
                //INDEX_CATALOG
                //INDEX_SCHEMA
                //INDEX_NAME
                //TABLE_CATALOG
                //TABLE_SCHEMA
                //TABLE_NAME
                //COLUMN_NAME
                DataTable table = sc.GetSchema("IndexColumns", new string[] { null, "dbo", tableName });

                // An empty array means the column is in no index, and callers skip it just as they
                // skip null.
                return table.Select("column_name='" + fieldName + "'");

            }
            catch (Exception e)
            {
                sc.Close();
                writeLog.WriteLog(e.ToString());
                return null;
            }
            finally
            {
                sc.Close();
            }


        }
        //数据库的备份
        public static bool DbBackup(string dbName)
        {
            // Opens its own SQL-DMO connection with SQL Server authentication from the configured
            // host, user and password, and makes a full backup of dbName into c:\<dbName>.bak. Any
            // exception is logged and returns false, and the connection is closed in finally
            // either way.
            string host, user, pass;
            host = AppConfig.ConfigGetValue("host");
            user = AppConfig.ConfigGetValue("user");
            pass = AppConfig.ConfigGetValue("password");
            SQLDMO.Backup mBackup = new SQLDMO.BackupClass();
            SQLDMO.SQLServer oServer = new SQLDMO.SQLServerClass();
            try
            {
                oServer.LoginSecure = false;
                oServer.Connect(host, user, pass);

                //指定备份类型为备份数据库。
                mBackup.Action = SQLDMO_BACKUP_TYPE.SQLDMOBackup_Database;

                //指定需要备份的数据库名称。
                mBackup.Database = dbName;

                //指定备份文件存放路径及名称。
                mBackup.Files = "c:\\" + dbName + ".bak";

                //定义备份集的名字
                mBackup.BackupSetName = dbName;

                //备份集的描述文本
                mBackup.BackupSetDescription = "数据库备份";

                //指定是否覆盖媒体设备。

                mBackup.Initialize = true;

                // The file path is resolved by the SQL Server service on the host. Initialize set
                // to true overwrites earlier backup sets in that file, so it holds only this
                // backup afterwards.
                mBackup.SQLBackup(oServer);
                return true;
            }
            catch (System.Exception mException)
            {
                writeLog.WriteLog(mException.ToString());
                return false;
            }
            finally
            {
                oServer.DisConnect();
            }
        }

        //数据库恢复
        public static bool DbRestore(string dbName)
        {
            // Restores dbName from the file DbBackup writes, c:\<dbName>.bak, over its own SQL-DMO
            // connection, logging any failure and returning false.
            string host, user, pass;
            host = AppConfig.ConfigGetValue("host");
            user = AppConfig.ConfigGetValue("user");
            pass = AppConfig.ConfigGetValue("password");
            SQLDMO.Restore mRestore = new SQLDMO.RestoreClass();
            SQLDMO.SQLServer oServer = new SQLDMO.SQLServerClass();
            try
            {
                oServer.LoginSecure = false;
                oServer.Connect(host, user, pass);

                //指定恢复类型为恢复数据库。
                mRestore.Action = SQLDMO_RESTORE_TYPE.SQLDMORestore_Database;

                //指定需要恢复的数据库名称。
                mRestore.Database = dbName;

                //指定恢复的备份文件存放路径及名称。
                mRestore.Files = "c:\\" + dbName + ".bak";

                //设定或返回恢复操作使用的文件编号
                mRestore.FileNumber = 1;

                //设定执行恢复时是否覆盖数据库
                mRestore.ReplaceDatabase = true;

                // FileNumber 1 picks the first backup set in the file, which is the one DbBackup
                // leaves since it initializes the file, and ReplaceDatabase lets the restore
                // overwrite the existing database. SQL Server needs exclusive access for this,
                // which killConnection can give by ending sessions on that database.
                mRestore.SQLRestore(oServer);
                return true;
            }
            catch (System.Exception mException)
            {
                writeLog.WriteLog(mException.ToString());
                return false;
            }
            finally
            {
                oServer.DisConnect();
            }
        }
        /// <summary>
        /// Kills every server process whose database name matches dbName, without regard to case.
        /// </summary>
        public static void killConnection(string dbName)
        {
            // Uses its own SQL-DMO login from the configured host, user and password; errors while
            // connecting or listing are logged, and the connection is closed in finally.
            string host, user, pass;
            host = AppConfig.ConfigGetValue("host");
            user = AppConfig.ConfigGetValue("user");
            pass = AppConfig.ConfigGetValue("password");
            //登录 sql server 数据库
            SQLDMO.SQLServer oServer = new SQLDMO.SQLServerClass();
            oServer.LoginSecure = false; //设定sqlserver的安全登录类型
            //登录sqlserver数据库
            try
            {
                oServer.Connect(host, user, pass);
                // EnumProcesses returns a grid whose rows and columns are numbered from 1; the
                // column loop finds the SPID and DBNAME columns by header text, ignoring case and
                // surrounding spaces, and stops once both are found.
                SQLDMO.QueryResults qr = oServer.EnumProcesses();
                int spidIndex = -1;
                int dbIndex = -1;
                //得到进程号列和数据库名列
                for (int i = 1; i <= qr.Columns; i++)
                {
                    string colName = qr.get_ColumnName(i);
                    if (colName.ToUpper().Trim() == "SPID")
                    {
                        spidIndex = i;
                    }
                    else if (colName.ToUpper().Trim() == "DBNAME")
                    {
                        dbIndex = i;
                    }
                    if (spidIndex != -1 && dbIndex != -1) break;
                }
                //根据数据库名来断开连接
                for (int i = 1; i <= qr.Rows; i++)
                {
                    // Each row is one server process, and its spid is killed when its database
                    // name equals dbName, so for a database named Sales, rows showing sales or
                    // SALES are ended too.
                    int process = qr.GetColumnLong(i, spidIndex); //进程号
                    string colName = qr.GetColumnString(i, dbIndex);
                    if (string.Equals(colName, dbName, StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            oServer.KillProcess(process);
                        }
                        catch
                        {
                            // A failed kill is logged and the loop goes on with the remaining
                            // processes.
                            writeLog.WriteLog("停止进程失败！");
                        }
                    }
                }
            }
            catch (Exception se)
            {
                writeLog.WriteLog(se.ToString());
            }
            finally
            {
                oServer.DisConnect(); //断开数据库连接
            }
        }
    }
}
