/*
 * Runs as an installer class (RunInstaller) during setup, driven by the values in
 * Context.Parameters: targetdir, server, user, pwd and dbname. Install first copies files inside
 * the target directory: DLLs into bin and two files into PublicFile. It then restores a SQL Server
 * database from ExamV5Data.bak through ExecuteSql. Last, it rewrites the "Conn" connection string
 * in Web.config. A failure in any step throws and stops every later step, so the database is never
 * restored after a failed copy.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.Xml;

namespace DBExamV5
{
	///<summary>
    ///安装程序
    ///</summary>
    [RunInstaller(true)]
    public class DBExamV5 : Installer
    {
        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        ///<summary>
        ///构造函数
        ///</summary>
        public DBExamV5()
        {
            // 该调用是设计器所必需的。
            InitializeComponent();
        }

        ///<summary>
        ///执行SQL
        ///</summary>
        ///<param name="conn">连接数据库字符串</param>
        ///<param name="DatabaseName">数据库名称</param>
        ///<param name="Sql">执行语句</param>
        private void ExecuteSql(string conn, string DatabaseName, string Sql)
        {
            // Opens a connection from the given string, runs one non-query statement and closes
            // the connection. The connection string names no database, so the statement runs in
            // the login's default database.
            SqlConnection con = new SqlConnection(conn);
            SqlCommand cmd = new SqlCommand(Sql, con);
            // Open sits outside the try because if it throws there is no open connection to close;
            // once it succeeds, finally closes the connection even when the command fails.
            con.Open();
            try
            {
                cmd.ExecuteNonQuery();
            }
            finally
            {
                con.Close();
            }
        }

        /// <summary>
        /// Makes a bracketed identifier by doubling any ']', so "a]b" becomes "[a]]b]", and null
        /// becomes "[]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal, e.g. O'Neil becomes
        /// O''Neil. The caller adds the surrounding quotes.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }
		
        ///<summary>
        ///安装：拷贝文件、还原数据库并修改配置文件
        ///</summary>
        ///<param name="stateSaver">包含项目安装的当前状态的IDictionary</param>
        public override void Install(IDictionary stateSaver)
        {            
            // The base installer runs first, so its work is done before any file is copied.
            base.Install(stateSaver);
            string connString;
            try
            {
                //拷贝文件
                File.Copy(Context.Parameters["targetdir"] + @"/ExamV5.dll",
                    Context.Parameters["targetdir"] + @"/bin/ExamV5.dll", true);
                File.Copy(Context.Parameters["targetdir"] + @"/eWebEditorAdmin.dll",
                    Context.Parameters["targetdir"] + @"/bin/eWebEditorAdmin.dll", true);
                File.Copy(Context.Parameters["targetdir"] + @"/eWebEditorControl.dll",
                    Context.Parameters["targetdir"] + @"/bin/eWebEditorControl.dll", true);
                File.Copy(Context.Parameters["targetdir"] + @"/eWebEditorServer.dll",
                    Context.Parameters["targetdir"] + @"/bin/eWebEditorServer.dll", true);
                File.Copy(Context.Parameters["targetdir"] + @"/FTRockey2Control.dll",
                    Context.Parameters["targetdir"] + @"/bin/FTRockey2Control.dll", true);
				// These two copies go into PublicFile with a new name and an .xls extension. Like
				// the DLL copies, they overwrite existing files, so running the install again
				// replaces them.
				File.Copy(Context.Parameters["targetdir"] + @"/FrmUserFile.aspx",
                    Context.Parameters["targetdir"] + @"/PublicFile/FrmUserFile.xls", true);
				File.Copy(Context.Parameters["targetdir"] + @"/FrmLessionxls.aspx",
                    Context.Parameters["targetdir"] + @"/PublicFile/Lessionxls.xls", true);
                //还原数据库
                connString = string.Format(@"data source={0};user id={1};password={2};persist security info=false;packet size=4096", Context.Parameters["server"], Context.Parameters["user"], 
                    Context.Parameters["pwd"]);
                // With dbname Exam and targetdir D:\Site, this runs RESTORE DATABASE [Exam] FROM
                // DISK='D:\Site/ExamV5Data.bak'. SQL Server resolves that path on the server's own
                // machine.
                ExecuteSql(connString, 
                    Context.Parameters["dbname"], 
                    @"RESTORE DATABASE " + QuoteName(Context.Parameters["dbname"]) + @" FROM DISK='" + 
                    QuoteLiteral(Context.Parameters["targetdir"]) + @"/ExamV5Data.bak'");
            }
            catch (Exception error)
            {
                // Rethrowing here means the Web.config step is never reached.
                throw error;
            }
            //修改配置文件
            try
            {
                FileInfo rootconfigFile = new FileInfo(Context.Parameters["targetdir"] + @"/Web.config");  //配置文件
                if (!rootconfigFile.Exists)
                {
                    throw new InstallException("No find the web.config");
                }
                XmlDocument rootConfig = new XmlDocument(); //创建一个XMLDocument对象表示配置文件
                rootConfig.Load(rootconfigFile.FullName);  //将配置文件加载到XML文档
                bool isdone = false;
                // The XmlElement indexers return the first child element with each name.
                foreach (XmlNode node in rootConfig["configuration"]["connectionStrings"])
                {
                    if (node.Name == "add")
                    {
                        if (node.Attributes.GetNamedItem("name").Value == "Conn")
                        {
                            // Every add element named Conn gets overwritten, e.g.
                            // server=.;database=Exam;uid=u;pwd=p.
                            node.Attributes.GetNamedItem("connectionString").Value = string.Format(
                                "server={0};database={1};uid={2};pwd={3}", 
                                Context.Parameters["server"], 
                                Context.Parameters["dbname"], 
                                Context.Parameters["user"], 
                                Context.Parameters["pwd"]     );
                            isdone = true;
                        }
                    }
                }
                // With no Conn entry the file is left unsaved and the install fails.
                if (!isdone)
                {
                    throw new InstallException("web.Config not inculding connString");
                }
                rootConfig.Save(rootconfigFile.FullName); //保存修改过的XML文档  
            }
            catch (Exception error)
            {
                throw error;
            }
        }

        /// <summary>
        /// Disposes the container only on an explicit dispose, then lets the base class finish.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
    }
}
