// 安装程序宿主的替身：代替安装程序把 /name=value 参数交给 DBExamV5 并执行 Install。
using System.Collections;
using System.Configuration.Install;

namespace DBExamV5
{
    ///<summary>
    ///安装宿主示例
    ///</summary>
    public static class Program
    {
        ///<summary>
        ///以 /name=value 参数运行安装
        ///</summary>
        ///<param name="args">命令行参数</param>
        public static void Main(string[] args)
        {
            DBExamV5 installer = new DBExamV5();
            installer.Context = new InstallContext();
            foreach (string arg in args)
            {
                int i = arg.IndexOf('=');
                installer.Context.Parameters[arg.Substring(1, i - 1)] = arg.Substring(i + 1);
            }
            installer.Install(new Hashtable());
        }
    }
}
