/*
 * Reads SQL Server catalog data (names of user tables, whether one named table exists, and the
 * name, type and length of a table's columns), and runs a GB2312-encoded script file as batches
 * split on "GO" lines. Each query method makes its own connection and fills a DataSet through an
 * adapter. On an exception it logs the error and returns null or 0 instead of throwing.
 * ExecuteSqlFile first reads the whole file into a list of batches, then hands that list to
 * ExecuteCommand, which runs the batches in order on one connection.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections;


namespace DataBaseUpdate.AppCode
{
    /// <summary>
    /// Holds one column's name, type and length, all kept as strings.
    /// </summary>
    class fieldInfo
    {
        private string fieldName;   //域名
        
        private string fieldType;     //类型

         private string fieldLength;

         public string FieldName
         {
             get { return fieldName;}
             set { fieldName = value; }
         }

         public string FieldType
         {
             get { return fieldType; }
             set { fieldType = value; }
         }

         public string FieldLength
         {
             get { return fieldLength; }
             set { fieldLength = value; }
         }
    }

    class SqlDB
    {
        private mainFrm frm = null;
        public SqlDB() { }
        public SqlDB(mainFrm mfrm)
        {
            frm = mfrm;
        }
        #region 获取指定数据库的所有表名
        /// <summary>
        /// Fill opens the closed connection and closes it again itself, so the finally block only
        /// guarantees the close. Returns a one-column table of user-table names, or null when the
        /// query throws. An empty database gives a table with no rows, not null.
        /// </summary>
        public DataTable getDBTableList(string connectStr)
        {
            SqlConnection conn = new SqlConnection(connectStr);
                try
                {
                    //获取用户自定义表
                    string strsql = "select name from sysobjects where type='" +'U'+ "'";
                    DataSet ds =new DataSet();

                    SqlDataAdapter sda = new SqlDataAdapter(strsql,conn);
                    sda.Fill(ds,"table");

                    if (ds != null && ds.Tables[0] != null)
                    {
                        return ds.Tables[0];
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    writeLog.WriteLog(ex.ToString());
                    return null;
                }
                finally
                {
                    conn.Close();
                }
        }
        #endregion

        #region 查询指定数据库中的表是否存在

        /// <summary>
        /// Returns 1 when at least one user table has exactly this name and 0 otherwise. A failed
        /// connection or query also returns 0, after logging, so callers see it as a missing table.
        /// </summary>
        public int getDBTableList(string connectStr, string tableName)
        {
            SqlConnection conn = new SqlConnection(connectStr);
            try
            {
                //获取用户自定义表
                string strsql = "select name from sysobjects where type='" + 'U' + "'"+" and name = @tableName";
                DataSet ds = new DataSet();

                SqlDataAdapter sda = new SqlDataAdapter(strsql, conn);
                // A null name becomes an empty string, which matches no table, so the result is 0.
                sda.SelectCommand.Parameters.AddWithValue("@tableName", (object)tableName ?? "");
                sda.Fill(ds, "table");

                if (ds != null && ds.Tables[0] != null&&ds.Tables[0].Rows.Count>0)
                {
                    return 1;
                }
                return 0;
            }
            catch (Exception ex)
            {
                writeLog.WriteLog(ex.ToString());
                return 0;
            }
            finally
            {
                conn.Close();
            }
        }
        #endregion

        #region 获取指定表的表名与域名

        public DataTable getFields2(string connectStr, string tableName)
        {
            return null;
        }

        /// <summary>
        /// Returns the whole DataSet, whose table "table" has one row per column: TableName, name,
        /// colType and colLength. sys.types is joined on user_type_id, so an alias type shows its
        /// own name rather than its base type. The length comes from syscolumns, which counts
        /// bytes, so nvarchar(10) gives 20. The filter is on the table name alone, so tables with
        /// the same name in different schemas all add rows.
        /// </summary>
        public DataSet getFields(string connectStr, string tableName)
        {
            SqlConnection conn = new SqlConnection(connectStr);
            try
            {
                //获取字段，只能从source端从获取所有的字段
                string sql = "select o.name as TableName, c.[name],s.name as colType,co.length as colLength from sys.columns c inner join sys.types s on c.user_type_id = s.user_type_id inner join sys.objects o on c.object_id = o.object_id inner join syscolumns co on c.object_id = co.id and c.column_id = colid where o.name = @tableName";
                DataSet ds = new DataSet();

                SqlDataAdapter sda = new SqlDataAdapter(sql, conn);
                sda.SelectCommand.Parameters.AddWithValue("@tableName", tableName ?? "");
                sda.Fill(ds,"table");

                if (ds != null && ds.Tables[0] != null)
                {
                    return ds;

                }
                return null;
            }
            catch (Exception ex)
            {
                writeLog.WriteLog(ex.ToString());
                return null;
            }
            finally
            {
                conn.Close();
            }
        }

        #endregion

        #region 执行SQL脚本文件
        /// <summary>
        /// A missing file returns false without logging. Example: the lines "CREATE TABLE a(x
        /// int)", "", "GO", "INSERT a VALUES(1)" become two batches, "CREATE TABLE a(x int)\r\n"
        /// and "INSERT a VALUES(1)\r\n".
        /// </summary>
        public bool ExecuteSqlFile(string varFileName,string dbConnection)
        {
            if (File.Exists(varFileName) == false)
            {
                return false;
            }
            StreamReader srdr = new StreamReader(varFileName, System.Text.Encoding.GetEncoding("GB2312"));
            ArrayList sqlList = new ArrayList();
            string varLine = "";
            string varSqlText = "";
            while (srdr.Peek() > -1)
            {
                varSqlText = srdr.ReadLine();    
                // Blank lines are dropped and never reach a batch.
                if (varSqlText == "")
                {
                    continue;
                }
                // Only a line exactly equal to "GO" ends a batch. "go", or "GO" with spaces around
                // it, is kept as part of the SQL text.
                if (varSqlText != "GO")
                {
                    varLine += varSqlText;
                    varLine += "\r\n";
                }
                else
                {
                    sqlList.Add(varLine);
                    varLine = "";
                }
               
            }
            // Text after the last GO still runs as a final batch.
            if (varLine != "")
            {
                sqlList.Add(varLine);
            }
            srdr.Close();
            try
            {
                // If the connection cannot be opened or a batch fails, the error comes out of
                // ExecuteCommand, and this method returns false.
                ExecuteCommand(sqlList,dbConnection);
            }
            catch (Exception ex)
            {
                writeLog.WriteLog(ex.ToString());
                return false;
            }
            return true;
        }
        #endregion
        #region 执行SQL脚本文件
        /// <summary>
        /// Open throws before any transaction starts if the connection fails. That exception
        /// reaches ExecuteSqlFile, which logs it.
        /// </summary>
        private static void ExecuteCommand(ArrayList varSqlList,string dbConnection)
        {
            SqlConnection sqlconn = new SqlConnection(dbConnection);
            sqlconn.Open();
            // All batches share one transaction, so one failing batch rolls back every earlier
            // batch from the same file. The error and the failing batch are logged and the error
            // is rethrown.
            SqlTransaction sqlTrns = sqlconn.BeginTransaction();
            SqlCommand sqlcmd = new SqlCommand();
            sqlcmd.Connection = sqlconn;
            sqlcmd.Transaction = sqlTrns;
            string varSql = "";
            try
            {
                foreach (string varTemp in varSqlList)
                {
                    sqlcmd.CommandText = varTemp;
                    // varSql is set before the batch runs, so when ExecuteNonQuery throws, the log
                    // shows the text of the failing batch.
                    varSql = varTemp;
                    sqlcmd.ExecuteNonQuery();
                }
                sqlTrns.Commit();
            }
            catch (Exception ex)
            {
                sqlTrns.Rollback();
                writeLog.WriteLog(ex.ToString()+"----"+varSql);
                throw;
            }
            finally
            {
                sqlconn.Close();
            }
        }
        #endregion
    }
}
