/*
 * Rebuilds a scratch SQL Server database named temptrue and can remove it again. createTempDB
 * connects to master with host, user and password from AppConfig, takes temptrue offline and drops
 * it, turns on xp_cmdshell just long enough to delete its leftover data and log files, then
 * creates it anew and runs the configured table script through SqlDB against SourceConnection.
 * Status text reaches the form through Invoke, which runs the update on the form's UI thread.
 * dropTmpDb repeats the same teardown on its own connection.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;


namespace DataBaseUpdate.AppCode
{
    class createTmpDB
    {
        /// <summary>
        /// True once temptrue is made and the table scripts have run on it.
        /// </summary>
        public bool status = false;

        /// <summary>
        /// Set by createTempDB and then used by createDB, so createDB only works after createTempDB
        /// has assigned it.
        /// </summary>
        private SqlData msqldata = null;
        /// <summary>
        /// createTempDB and createTables both use the form, so instances meant for them must come
        /// from the mainFrm constructor.
        /// </summary>
        private mainFrm frm = null;

        /// <summary>
        /// Handed to SqlDB.ExecuteSqlFile when the table script runs; assign it before calling
        /// createTempDB.
        /// </summary>
        private string sourceConnection = "";
        private string targetConnection = "";

        public createTmpDB()
        {
        }

        public createTmpDB(mainFrm mfrm)
        {
            this.frm = mfrm;
        }

        public string TargetConnection
        {
            get { return targetConnection; }
            set { targetConnection = value; }
        }

        public string SourceConnection
        {
            get { return sourceConnection; }
            set { sourceConnection = value; }
        }

        //创建临时数据库
        public void createTempDB()
        {
            // This call is outside the try, so a failure here reaches the caller instead of the
            // message box below.
            frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel1.Text  = "正在新建临时同步数据库文件"; });

            try
            {
                string database = "master";
                string host     = AppConfig.ConfigGetValue("host");
                string user     = AppConfig.ConfigGetValue("user");
                string pwd      = AppConfig.ConfigGetValue("password");
                
                string connectionstring = "Server='" + host + "'; user id='" + user + "';password='" + pwd
                    + "';database='" + database + "'";
     
                string datapath = AppConfig.ConfigGetValue("dbconection");
                string scriptpath = AppConfig.ConfigGetValue("scriptpath");

                msqldata = new SqlData(connectionstring);
                //判断temptrue数据库是否存在
                DataTable dt = msqldata.GetDataTable("select * From master.dbo.sysdatabases where name='temptrue'");

                string sql = "";
                // SQL Server leaves the disk files in place when it drops an offline database,
                // which is why the two files are deleted by hand further down.
                sql = "ALTER DATABASE temptrue SET OFFLINE";
                msqldata.ExecuteDataBase(sql);

                sql = "drop database temptrue";
                msqldata.ExecuteDataBase(sql);
                
                // xp_cmdshell is an advanced option, so advanced options must be shown and
                // RECONFIGURE run before it can be switched.
                sql = "EXEC sp_configure 'show advanced options', 1";
                msqldata.ExecuteDataBase(sql);
                sql = "RECONFIGURE";
                msqldata.ExecuteDataBase(sql);

                sql = "EXEC sp_configure 'xp_cmdshell', 1 ";
                msqldata.ExecuteDataBase(sql);
                sql = "RECONFIGURE";
                msqldata.ExecuteDataBase(sql);

                // These paths match the ones createDB uses; clearing them keeps CREATE DATABASE
                // from finding leftover files.
                sql = "exec master..xp_cmdshell 'Del C:\\temptrue.mdf'";
                msqldata.ExecuteDataBase(sql);
                sql = "exec master..xp_cmdshell 'Del C:\\temptrue.ldf' ";
                msqldata.ExecuteDataBase(sql);

                // xp_cmdshell is needed only for the two deletes, so it is disabled again.
                sql = "EXEC sp_configure 'xp_cmdshell', 0 ";
                msqldata.ExecuteDataBase(sql);
                sql = "RECONFIGURE";
                msqldata.ExecuteDataBase(sql);

                writeLog.WriteLog("删除原来的临时数据库");

                writeLog.WriteLog("创建临时数据库");

                createDB();
                // createDB's result tells nothing, as ExecuteDataBase gives false for DDL; without
                // temptrue the scripts fail too, so createTables' result covers both.
                if (createTables() == false)
                {
                    throw new Exception("执行数据库脚本失败：" + scriptpath);
                }
               
                frm.Invoke((MethodInvoker)delegate { frm.toolStripStatusLabel1.Text = "数据库创建完成"; });
                // Reached only after every step above succeeded, so any exception leaves status
                // false.
                status = true;

              
            }catch(Exception e)
            {
                // The exception is not rethrown; callers learn of the failure only through status
                // and the log.
                MessageBox.Show("创建临时数据库失败！请检查数据库连接是否正常！");
                writeLog.WriteLog(e.ToString());
            }

        }//createTempDB()

        //删除temptrue
        public void dropTmpDb()
        {
            // Uses its own local SqlData, so it does not depend on createTempDB having run, and
            // with no try here anything thrown reaches the caller.
            string database = "master";
            string host = AppConfig.ConfigGetValue("host");
            string user = AppConfig.ConfigGetValue("user");
            string pwd = AppConfig.ConfigGetValue("password");

            string connectionstring = "Server='" + host + "'; user id='" + user + "';password='" + pwd
                + "';database='" + database + "'";

            SqlData msqldata = new SqlData(connectionstring);

            string sql      = "";
            sql = "ALTER DATABASE temptrue SET OFFLINE";
            msqldata.ExecuteDataBase(sql);

            sql = "drop database temptrue";
            msqldata.ExecuteDataBase(sql);

            sql = "EXEC sp_configure 'show advanced options', 1";
            msqldata.ExecuteDataBase(sql);
            sql = "RECONFIGURE";
            msqldata.ExecuteDataBase(sql);

            sql = "EXEC sp_configure 'xp_cmdshell', 1 ";
            msqldata.ExecuteDataBase(sql);
            sql = "RECONFIGURE";
            msqldata.ExecuteDataBase(sql);

            sql = "exec master..xp_cmdshell 'Del C:\\temptrue.mdf'";
            msqldata.ExecuteDataBase(sql);
            sql = "exec master..xp_cmdshell 'Del C:\\temptrue.ldf' ";
            msqldata.ExecuteDataBase(sql);

            sql = "EXEC sp_configure 'xp_cmdshell', 0 ";
            msqldata.ExecuteDataBase(sql);
            sql = "RECONFIGURE";
            msqldata.ExecuteDataBase(sql);

            writeLog.WriteLog("删除临时数据库");
        }

        private bool createDB()
        {
            // Both files start at 10MB and grow by 10% each time up to 100MB, so data grows 10MB
            // to 11MB to 12.1MB and so on.
            string sqlcomm = "CREATE DATABASE temptrue ON PRIMARY (NAME = temptrue, FILENAME = 'C:\\temptrue.mdf', SIZE = 10MB, " +
                           "MAXSIZE = 100MB, FILEGROWTH = 10%) LOG ON (NAME = temptrue_Log, FILENAME = 'C:\\temptrue.ldf', " +
                           "SIZE = 10MB, MAXSIZE = 100MB, FILEGROWTH = 10%)";

            return msqldata.ExecuteDataBase(sqlcomm);
        }

        private bool createTables()
        {
            //进入自动创建表的函数
            string scriptpath   = AppConfig.ConfigGetValue("scriptpath");

            SqlDB sqlexec   = new SqlDB(frm);
            
            // This result becomes the success check in createTempDB, deciding whether status is
            // set.
            return sqlexec.ExecuteSqlFile(scriptpath, sourceConnection);
        }
    }//class createTmpDB
}
