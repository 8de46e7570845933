/*
 * Startup form that drives the whole database update on background threads. Load reads the target
 * connection string and database name from config. It builds the source connection by putting
 * "temptrue" in place of the name, and starts the work only when the target database has an
 * HR_Corp table. createTempDBRun backs up the target, builds the temp database, updates the
 * tables, drops the temp database and exits. showProcessBar cycles the progress bar until the
 * worker clears the shared threadFlag. Both threads change controls only through Invoke.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Forms;

namespace DataBaseUpdate
{
    using DataBaseUpdate.AppCode;

    public partial class mainFrm : Form
    {
        private System.ComponentModel.IContainer components = null;

        private string sourceConnection = "";

        private string targetConnection = "";

        /// <summary>
        /// Set to false on each return path of createTempDBRun, which ends the showProcessBar loop.
        /// </summary>
        public bool threadFlag = true;

        public mainFrm()
        {
            InitializeComponent();
        }

        private delegate void RunTaskDelegate(int seconds);

        private delegate void ShowProgressDelegate(int totalStep, int currentStep);

        private void mainFrm_Load(object sender, EventArgs e)
        {
            targetConnection = AppConfig.ConfigGetValue("dbconection");
            string dbname  = AppConfig.ConfigGetValue("dbname");

            // Replace swaps every occurrence of dbname in the string. Example:
            // "Server=.;Database=Payroll" with dbname "Payroll" becomes
            // "Server=.;Database=temptrue".
            sourceConnection = targetConnection.Replace(dbname, "temptrue");
           
            // Any result other than 1, including a failed connection, takes the warning branch.
            // That branch sets common.exit to 1 and calls common.exitNoMsg.
            if (checkRalnotix()==1)
            {
                Thread tempThread = new Thread(new ThreadStart(createTempDBRun));
                tempThread.Start();
                // Maximum 100 lasts only briefly: showProcessBar's first pass sets it to 400
                // through ShowProgress.
                toolStripProgressBar1.Maximum = 100;
                toolStripProgressBar1.Value = 1;

                Thread thread = new Thread(new ThreadStart(showProcessBar));
                thread.Start();
            }
            else {
                this.label1.Text = "非法使用,请与开发商联系";
                if (MessageBox.Show("非法使用,请与开发商联系", "警告", MessageBoxButtons.OK) == DialogResult.OK)
                {
                    common.exit = 1;
                    common.exitNoMsg();
                }
            }
            
        }

        private int checkRalnotix() {
            SqlDB db = new SqlDB();
            int res = db.getDBTableList(targetConnection, "HR_Corp");
            return res;
        }

        /// <summary>
        /// Each pass sets Maximum to 400 and Value one higher, then sleeps 2 ms. When Value reaches
        /// the maximum it restarts at 1, so the bar keeps cycling instead of showing real progress.
        /// </summary>
        private void showProcessBar()
        {
            while (threadFlag)
            {
                if (toolStripProgressBar1.Value >= toolStripProgressBar1.Maximum)
                {
                    this.Invoke((MethodInvoker)delegate { toolStripProgressBar1.Value = 1; });
                }
                ShowProgressDelegate showProcessDele = new ShowProgressDelegate(ShowProgress);
                this.Invoke(showProcessDele, 400, toolStripProgressBar1.Value + 1);
                Thread.Sleep(2);
            }
            this.Invoke((MethodInvoker)delegate { toolStripProgressBar1.Value = 100; });
        }

        #region 创建临时数据库
        /// <summary>
        /// The steps run in a fixed order: backup, killConnection on temptrue, create the temp
        /// database, list its tables, update the target, killConnection again, drop the temp
        /// database, then report and exit.
        /// </summary>
        private void createTempDBRun()
        {
            this.Invoke((MethodInvoker)delegate { toolStripStatusLabel1.Text = "备份原来的数据库"; });
            // The backup comes first, before anything touches the live database; without it
            // nothing is changed.
            if (updateDataBase.DbBackup(AppConfig.ConfigGetValue("dbname")) == false)
            {
                MessageBox.Show("备份数据库失败！");
                // Returning here leaves the live database untouched and stops the bar loop.
                this.threadFlag = false;
                return;
            }
            this.Invoke((MethodInvoker)delegate { toolStripStatusLabel1.Text = "数据库已经备份到服务器的C盘" + AppConfig.ConfigGetValue("dbname") + ".bak"; });
            updateDataBase.killConnection("temptrue");
            createTmpDB createTmpDb = new createTmpDB(this);
            createTmpDb.SourceConnection = sourceConnection;
            createTmpDb.TargetConnection = targetConnection;
            createTmpDb.createTempDB();
            // createTempDB has shown its failure already.
            if (createTmpDb.status == false)
            {
                this.threadFlag = false;
                return;
            }

            SqlDB db = new SqlDB(this);
            // Table names are read from the temp database (sourceConnection), not the target.
            // getTbList turns them into the string list that updateDatabase receives as MTb.
            DataTable dt = db.getDBTableList(sourceConnection); //获取数据库中的表
            updateDataBase updateDb = new updateDataBase(this);
            updateDb.SourceConnection = sourceConnection;
            updateDb.TargetConnection = targetConnection;
            updateDb.MTb = getTbList(dt);
            updateDb.updateDatabase();
            this.Invoke((MethodInvoker)delegate { toolStripStatusLabel1.Text = "清理临时数据"; });
            updateDataBase.killConnection("temptrue");
            createTmpDb.dropTmpDb();
            this.Invoke((MethodInvoker)delegate
            {
                toolStripProgressBar1.Value = 100;
                this.label1.Text = "更新完成，请退出";
                toolStripStatusLabel1.Text = "更新已经完成，请退出";
            });
            // The flag is cleared before the modal message box, so the bar loop ends while the
            // dialog waits.
            this.threadFlag = false;
            MessageBox.Show("数据库更新完成");
            common.exit = 1;
            common.exitNoMsg();
        }
        #endregion

        #region  得到表名称
        /// <summary>
        /// Copies column 0 of each row as a string. An empty table gives an empty list.
        /// </summary>
        private ArrayList getTbList(DataTable mtb)
        {
            ArrayList al = new ArrayList();
            for (int i = 0; i < mtb.Rows.Count;i++ )
            {
                al.Add(mtb.Rows[i][0].ToString() );
            }
            return al;
        }
        #endregion

        #region 将所有库表加入到列表中
        private void loadTables(string dbConnection,ListBox mlistbox)
        {
            SqlDB db = new SqlDB(this);
            DataTable dt = db.getDBTableList(dbConnection);
            for (int i = 0; i < dt.Rows.Count;i++ )
            {
                mlistbox.Items.Add(dt.Rows[i][0].ToString());
            }       
        }
        #endregion

        #region FormClosing

        /// <summary>
        /// When common.exitProgram returns 1 the close is cancelled; any other value lets the form
        /// close.
        /// </summary>
        private void mainFrm_FormClosing(object sender, FormClosingEventArgs e)
        {
            //执行程序退出，清理临时表
            if (common.exitProgram() == 1)
            {
                e.Cancel = true;
            }
        }

        private void label3_Click(object sender, EventArgs e)
        {
        }
        #endregion

        #region 进度条显示实现

        private void ShowProgress(int totalStep, int currentStep)
        {
            // Maximum is set before Value because setting Value above the old Maximum throws
            // ArgumentOutOfRangeException.
            toolStripProgressBar1.Maximum = totalStep;
            toolStripProgressBar1.Value = currentStep;
        }


        /// <summary>
        /// Runs seconds * 4 ticks 250 ms apart. Example: seconds = 3 gives Maximum 12 and values 1
        /// to 12 over about 3 s. Because it sleeps between ticks, calling it on the UI thread would
        /// freeze the form for the whole run.
        /// </summary>
        public void RunTask(int seconds)
        {
            ShowProgressDelegate showProcessDele = new ShowProgressDelegate(ShowProgress);
            for (int i = 0; i < seconds * 4; i++)
            {
                Thread.Sleep(250);
                this.Invoke(showProcessDele, seconds * 4, i + 1);
            }
        }
        #endregion
    }
}
