/*
 * Tests that run the installer through Program.Main against the SQL Server stub, which runs
 * in-process on a background thread. Static initialization makes one shared data directory and
 * then starts the stub on a free loopback port. DataDir is declared before Port, so it is set
 * before Start hands it to the server. Each test builds a fresh target directory with Target,
 * installs into it, and checks the copied files, the restored database file and Web.config.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using Xunit;

namespace DBExamV5
{
    ///<summary>
    ///安装任务测试：经示例宿主运行 DBExamV5，连到本机的 SQL Server 替身
    ///</summary>
    public class InstallTests
    {
        /// <summary>
        /// There are two entries named Conn and one named Other, so the tests can check that every
        /// Conn entry is rewritten and Other is left alone.
        /// </summary>
        private const string Config = "<configuration><connectionStrings><add name=\"Conn\" connectionString=\"a\" /><add name=\"Other\" connectionString=\"b\" /><add name=\"Conn\" connectionString=\"a\" /></connectionStrings></configuration>";
        private static readonly string[] Dlls = { "ExamV5.dll", "eWebEditorAdmin.dll", "eWebEditorControl.dll", "eWebEditorServer.dll", "FTRockey2Control.dll" };
        private static readonly string DataDir = NewDir();
        private static readonly int Port = Start();

        private static string NewDir()
        {
            // The "'x" suffix puts a quote into every path. The stub's pattern matches only when
            // each quote in the disk path is doubled, so a successful restore shows the quote was
            // escaped.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + "'x")).FullName;
        }

        private static int Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Thread thread = new Thread(() => SqlServer.Serve(listener, DataDir));
            thread.IsBackground = true;
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static string Target(bool backup, string config)
        {
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            Directory.CreateDirectory(Path.Combine(dir, "PublicFile"));
            // Each file's content is its own name, so a copy can be traced back to its source by
            // reading it.
            foreach (string name in new List<string>(Dlls) { "FrmUserFile.aspx", "FrmLessionxls.aspx" })
            {
                File.WriteAllText(Path.Combine(dir, name), name);
            }
            if (backup)
            {
                File.WriteAllText(Path.Combine(dir, "ExamV5Data.bak"), "backup");
            }
            if (config != null)
            {
                File.WriteAllText(Path.Combine(dir, "Web.config"), config);
            }
            return dir;
        }

        private static void Install(string dir)
        {
            // The database name contains "]", which tests bracket quoting. The stub turns "]]"
            // back into "]", so the restored file is expected as Exam]V5.mdf.
            Program.Main(new string[] { "/targetdir=" + dir, "/server=127.0.0.1," + Port, "/user=sa", "/pwd=Secret1", "/dbname=Exam]V5" });
        }

        [Fact]
        public void InstallCopiesRestoresAndRewritesConn()
        {
            string dir = Target(true, Config);
            Install(dir);
            foreach (string name in Dlls)
            {
                Assert.Equal(name, File.ReadAllText(Path.Combine(dir, "bin", name)));
            }
            // The two aspx files are expected under PublicFile with new .xls names.
            Assert.Equal("FrmUserFile.aspx", File.ReadAllText(Path.Combine(dir, "PublicFile", "FrmUserFile.xls")));
            Assert.Equal("FrmLessionxls.aspx", File.ReadAllText(Path.Combine(dir, "PublicFile", "Lessionxls.xls")));
            Assert.Equal("backup", File.ReadAllText(Path.Combine(DataDir, "Exam]V5.mdf")));
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(dir, "Web.config"));
            XmlNodeList adds = config.SelectNodes("/configuration/connectionStrings/add/@connectionString");
            // This is the value expected in both Conn entries, built from the server, dbname, user
            // and pwd arguments.
            string conn = "server=127.0.0.1," + Port + ";database=Exam]V5;uid=sa;pwd=Secret1";
            Assert.Equal(conn, adds[0].Value);
            Assert.Equal("b", adds[1].Value);
            Assert.Equal(conn, adds[2].Value);
        }

        [Fact]
        public void FailedRestoreLeavesWebConfig()
        {
            string dir = Target(false, Config);
            // No backup file was written here, so the stub's read fails with error 3201, and the
            // installer raises a SqlException. Web.config must stay byte for byte unchanged.
            SqlException error = Assert.Throws<SqlException>(() => Install(dir));
            Assert.Contains("Cannot open backup device", error.Message);
            Assert.Equal(Config, File.ReadAllText(Path.Combine(dir, "Web.config")));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<configuration><connectionStrings><add name=\"Other\" connectionString=\"b\" /></connectionStrings></configuration>")]
        public void MissingConfigOrConnThrowsInstallException(string config)
        {
            string dir = Target(true, config);
            // Either a missing Web.config or one without a Conn entry must raise InstallException.
            Assert.Throws<InstallException>(() => Install(dir));
            string path = Path.Combine(dir, "Web.config");
            // The file must still be absent, or its text unchanged.
            Assert.Equal(config, File.Exists(path) ? File.ReadAllText(path) : null);
        }
    }
}
