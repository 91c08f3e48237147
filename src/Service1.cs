/*
 * Runs a Windows service that backs up one SQL Server database to timestamped .bak files. The
 * constructor finds the install folder from the service's registry entry and loads settings from
 * Config.xml there. A timer checks on each tick whether enough days have passed since the stored
 * last backup date. After a successful backup the date is written back to Config.xml and reloaded,
 * and each step is appended to log.txt.
 */
using System;
using System.ServiceProcess;

using System.IO;
using System.Data;
using System.Data.SqlClient;
namespace DataBaseBakupServer
{
    /// <summary>
    /// 数据库备份服务
    /// </summary>
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Fires every 10 seconds and drives every backup check; OnStart and OnStop switch it on
        /// and off.
        /// </summary>
        private System.Timers.Timer timer1;

        //配置文件参数
        private string Path{get;set;}
        /// <summary>
        /// Last backup date as a yyyy-MM-dd string from Config.xml; when empty, a backup runs on
        /// every tick.
        /// </summary>
        private string _time;
        private Int32 _Frequency;
        /// <summary>
        /// Points at master, while the database to back up is passed separately as a command
        /// parameter.
        /// </summary>
        private string _constr;

        private string _server;
        private string _user;
        private string _pwd;
        private string _database;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Timers.Timer();
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 10000;
            this.timer1.Elapsed += new System.Timers.ElapsedEventHandler(this.timer1_Tick);
            // 
            // Service1
            // 
            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = true;
            this.ServiceName = "DataBaseBakupServer";
        }

        public Service1()
        {

            InitializeComponent();

            // Must run before InitData, because the config and log paths are built from Path; if
            // the registry lookup fails, Path stays null and bare relative file names are used.
            GetServicePath();
            InitData();
        }  
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void InitData()
        {
            DataSet ds = new DataSet();
            // Only the first row of the first table is read; a missing file, table or column makes
            // this method throw.
            ds.ReadXml(Path + "Config.xml");
            DataRow dr = ds.Tables[0].Rows[0];
            _time = dr["Time"].ToString();
            _Frequency = Convert.ToInt32(dr["Frequency"].ToString());
            _server = dr["Server"].ToString();
            _user = dr["User"].ToString();
            _pwd = dr["Pwd"].ToString();
            _database = dr["DataBase"].ToString();
            _constr = string.Format("server={0};database={1};User Id={2};pwd={3}", _server, "master", _user, _pwd);
        }
        /// <summary>
        /// 获取服务路径
        /// </summary>
        private void GetServicePath()
        {
            try
            {
                Microsoft.Win32.RegistryKey rg = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey serviceKey = rg.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\DataBaseBakupServer");
                string s = serviceKey.GetValue("ImagePath").ToString();
                string exeName = s.Substring(s.LastIndexOf(@"\") + 1);
                // Starting at index 1 drops a leading quote. For a quoted "C:\Svc\x.exe" of 14
                // characters, exeName is x.exe plus the closing quote (6 characters), and
                // Substring(1, 7) gives C:\Svc\ with the trailing backslash later concatenations
                // need.
                Path = s.Substring(1, s.Length - exeName.Length - 1);
            }
            catch
            {

            }
        }
        protected override void OnStart(string[] args)
        {
            timer1.Enabled = true;

            WriteLog(string.Format("{0}  数据库备份服务启动", DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
        }

        protected override void OnStop()
        {
            timer1.Enabled = false;
            WriteLog(string.Format("{0}  数据库备份服务关闭", DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            WriteLog(string.Format("{0}  开始备份操作", DateTime.Now.ToString("yyyy-MM-dd HH:mm")));

            if (_time == "" || _time == null)
            {
                Bakup();
                // Reloads settings so _time picks up the date WriteBakDate just stored; otherwise
                // the old date would keep the threshold met on every tick.
                InitData();
            }
            else
            {
                // Both sides are midnight dates, so whole calendar days are compared: a stored
                // date 7 days back with Frequency 7 gives 7 >= 7 and a backup, while 6 days only
                // logs.
                string time = DateTime.Now.ToString("yyyy-MM-dd");
                if (DateDiff(Convert.ToDateTime(time), Convert.ToDateTime(_time)) >= _Frequency)
                {
                    Bakup();
                    InitData();
                }
                else
                    WriteLog(string.Format("{0}  备份操作完成", DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
            }
        }
        /// <summary>
        /// 备份数据库操作
        /// </summary>
        /// <returns></returns>
        private bool Bakup()
        {
            // Minute-level timestamp names each file, e.g. 2024-01-05 14:30 gives
            // "202401051430.bak" under Bak\.
            string time = DateTime.Now.ToString("yyyyMMddHHmm");
            string content = "BACKUP DATABASE @database TO DISK = @disk";
            SqlConnection conn = new SqlConnection(_constr);
            SqlCommand cmd = new SqlCommand(content, conn);
            cmd.Parameters.AddWithValue("@database", _database);
            cmd.Parameters.AddWithValue("@disk", Path + @"Bak\" + time + ".bak");
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                // Reached only after the BACKUP statement succeeded, so the stored date marks
                // completed backups.
                WriteBakDate();
                return true;
            }
            catch (Exception ex)
            {
                WriteLog(string.Format("{1}  备份数据库失败!原因可能是{0}", ex.Message, DateTime.Now.ToString("yyyy-MM-dd HH:mm")));

                return false;
            }
            finally
            {
                conn.Close();
            }
        }
        /// <summary>
        /// 计算两个日期相差的天数
        /// </summary>
        /// <param name="DateTime1"></param>
        /// <param name="DateTime2"></param>
        /// <returns></returns>
        private int DateDiff(DateTime DateTime1, DateTime DateTime2)
        {
            int dateDiff = 0;
            try
            {
                TimeSpan ts1 = new TimeSpan(DateTime1.Ticks);
                TimeSpan ts2 = new TimeSpan(DateTime2.Ticks);
                // Duration makes the gap absolute, so argument order does not matter; Days drops
                // partial days, so 6 days 23 hours counts as 6.
                TimeSpan ts = ts1.Subtract(ts2).Duration();
                dateDiff = ts.Days;
            }
            catch
            {

            }
            return dateDiff;
        }
        /// <summary>
        /// 备份时写验证时间
        /// </summary>
        private void WriteBakDate()
        {
            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(Path + "Config.xml");
                DataRow dr = ds.Tables[0].Rows[0];
                dr.BeginEdit();
                dr["Time"] = DateTime.Now.ToString("yyyy-MM-dd");
                dr.EndEdit();
                ds.WriteXml(Path + "Config.xml");
                WriteLog(string.Format("{0}  备份数据库成功!路径是{1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm"),Path));
            }
            catch (Exception e)
            {
                // The backup itself succeeded; only the stored date is stale, so the next tick may
                // back up again.
                WriteLog(string.Format("{1}  备份数据库成功!但写入配置文件最后备份时间项失败,原因可能是{0}",e.Message, DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
            }
        }
        /// <summary>
        /// 写日志文件
        /// </summary>
        /// <param name="s"></param>
        private void WriteLog(string s)
        {
            // OpenOrCreate keeps existing content; the new line is appended after it.
            FileStream fs = new FileStream(Path+"log.txt", FileMode.OpenOrCreate);
            StreamReader sr = new StreamReader(fs);
            StreamWriter sw = new StreamWriter(fs);
            try
            {
                // After ReadToEnd the stream position is at the end, so only the new line is
                // written there.
                sr.ReadToEnd();
                // The leading CRLF puts each entry on its own line; errors while reading or
                // writing are swallowed.
                sw.Write("\r\n" + s);
            }
            catch
            {

            }
            finally
            {
                sw.Close();
                sr.Close();
                fs.Close();
            }
        }
    }
}
