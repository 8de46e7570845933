/*
 * Wraps one SqlConnection built from a connection string and runs SQL through it. Each query
 * method makes a command on that connection and writes any exception to writeLog and the console.
 * It returns null or false instead of throwing, and closes the connection in finally, so the next
 * call opens it again. Dispose releases the connection and sets it to null, after which Close does
 * nothing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;


public class SqlData
{
    SqlConnection conn = null;

    public SqlData(string conStr)
    {
        conn = new SqlConnection(conStr);
    }
    /// <summary>
    /// 测试连接字符串
    /// </summary>
    /// <returns>1 连接正常 -1 连接出错</returns>
    public int testConnection()
    {
        // Unlike the other methods, this one leaves the connection open when it succeeds.
        try
        {
            if (conn.State != ConnectionState.Open) conn.Open();
            return 1;        
        }
        catch (Exception  e)
        {
            writeLog.WriteLog(e.ToString());
            return -1;
        }
    }

    #region 根据字符串得到DataSet
    /// <summary>
    /// Fill opens the connection if it is closed. The result table is always named "tempTable", and
    /// the whole set is null when the query or connection fails. The command times out after 20
    /// seconds.
    /// </summary>
    public DataSet GetDataSet(string sql)
    {
        DataSet ds = new DataSet();
        try
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandTimeout =20;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(ds, "tempTable");
        }
        catch (Exception ex)
        {
            ds = null;
            Console.WriteLine(ex.ToString());
            writeLog.WriteLog(ex.ToString());
        }
        finally
        { 
            Close(); 
        }
        return ds;
    }
    #endregion

    #region  执行指定的sql语句，并且用区间有数据控制
    /// <summary>
    /// sRecord is the zero-based first row and mRecord the most rows kept. Example: 10 and 5 keep
    /// result rows 11 to 15. The server still runs the whole query.
    /// </summary>
    public DataSet GetDataSet(string  sql,int sRecord,int mRecord)
    {
        DataSet ds = new DataSet();
        try
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandTimeout =20;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            da.Fill(ds,sRecord,mRecord, "tempTable" );
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
            writeLog.WriteLog(ex.ToString());
            ds = null;
        }
        finally
        { 
            Close(); 
        }
        return ds;
    }
    #endregion

    #region 把sql语句放到数据库执行update insert delete
    /// <summary>
    /// Returns true only when rows were affected. A statement that changes no rows, or one like
    /// CREATE TABLE for which ExecuteNonQuery returns -1, gives false just as an error does. If
    /// Open fails, the command is never run.
    /// </summary>
    public bool ExecuteDataBase(string sql)
    {
        bool result = false;
        int i=0;
        try
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            cmd.CommandTimeout =20;
            if (Open() == true)
                i=cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            
            Console.WriteLine(ex.ToString()+"Excute Error");
            writeLog.WriteLog(ex.ToString()+"  excute error"+sql);
        }
        finally
        {
            // i stays 0 when an exception is thrown, so the result is false.
            if(i>0)
            {
                result = true;
            }
            Close();
        }
        return result;
    }
    #endregion

    #region 获取sql语句执行的名称或者值

    /// <summary>
    /// Returns null if Open fails, if the query throws, or if there is no first row. In that last
    /// case the NullReferenceException from ToString is caught and logged. A SQL NULL in the first
    /// cell gives an empty string.
    /// </summary>
    public string GetScalar(string sql)
    {
        string res = null;
        try
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            if(Open())
                res = cmd.ExecuteScalar().ToString();
        }
        catch (Exception ex)
        {
            writeLog.WriteLog(ex.ToString());
            Console.WriteLine(ex.ToString());
        }
        finally
        {
            Close();
        }
        return res;
    }
    #endregion

    #region GetDataTable

    /// <summary>
    /// Null whenever GetDataSet failed.
    /// </summary>
    public DataTable GetDataTable(string sql)
    {
        DataTable dt = null;
        DataSet ds = GetDataSet(sql);
        if (ds != null)
        {
            dt = ds.Tables["tempTable"];
        }
        return dt;
    }
    #endregion

    #region Open
    /// <summary>
    /// A Broken connection is closed and reopened. Connecting, Executing and Fetching states return
    /// false. An exception from Open is logged and also gives false.
    /// </summary>
    private bool Open()
    {
        bool result = false;
        try
        {
            if (conn.State == ConnectionState.Closed)
            {
                conn.Open();
                result = true;
            }
            else if (conn.State == ConnectionState.Broken)
            {
                conn.Close();
                conn.Open();
                result = true;
            }
            else if (conn.State == ConnectionState.Open)
            {
                result = true;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
            writeLog.WriteLog(ex.ToString());
        }
        return result;
    }
    #endregion

    #region Close
    public void Close()
    {
        if (conn != null)
        {
            conn.Close();
        }
    }

    public void Dispose()
    {
        if (conn != null)
        {
            conn.Dispose();
            conn = null;
        }
    }
    #endregion

}
