// SQL Server 的替身：在 127.0.0.1 上讲够 TDS，接受任何登录，只执行 RESTORE DATABASE。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace DBExamV5
{
    ///<summary>
    ///SQL Server 替身
    ///</summary>
    public static class SqlServer
    {
        ///<summary>
        ///用法：SqlServer.exe PORT DATADIR
        ///</summary>
        ///<param name="args">端口和数据目录</param>
        public static void Main(string[] args)
        {
            // The stub listens only on the loopback address, on the port given as the first
            // argument.
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Serve(listener, args[1]);
        }

        ///<summary>
        ///为每个连接开一个线程服务
        ///</summary>
        ///<param name="listener">已启动的监听器</param>
        ///<param name="dataDir">数据目录</param>
        public static void Serve(TcpListener listener, string dataDir)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => Session(client, dataDir));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private static void Session(TcpClient client, string dataDir)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    BinaryReader reader = new BinaryReader(stream);
                    while (true)
                    {
                        MemoryStream message = new MemoryStream();
                        byte[] header;
                        do
                        {
                            header = reader.ReadBytes(8);
                            if (header.Length < 8)
                            {
                                return;
                            }
                            byte[] body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                            message.Write(body, 0, body.Length);
                        }
                        while ((header[1] & 0x01) == 0);
                        MemoryStream answer = new MemoryStream();
                        BinaryWriter writer = new BinaryWriter(answer);
                        if (header[0] == 0x12)
                        {
                            writer.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
                        }
                        else if (header[0] == 0x10)
                        {
                            byte[] name = Encoding.Unicode.GetBytes("SqlServer");
                            writer.Write((byte)0xAD);
                            writer.Write((ushort)(10 + name.Length));
                            writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                            writer.Write(name);
                            writer.Write(new byte[] { 16, 0, 0, 0 });
                            Done(writer, 0);
                        }
                        else
                        {
                            byte[] batch = message.ToArray();
                            int start = BitConverter.ToInt32(batch, 0);
                            Execute(writer, Encoding.Unicode.GetString(batch, start, batch.Length - start), dataDir);
                        }
                        int length = (int)answer.Length + 8;
                        stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
                        stream.Write(answer.ToArray(), 0, length - 8);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static void Execute(BinaryWriter writer, string sql, string dataDir)
        {
            // Only a batch matching this exact RESTORE text is accepted; any other batch gets
            // error 50000, unlike SQL Server, which runs it.
            Match restore = Regex.Match(sql, @"^RESTORE DATABASE \[((?:[^\]]|\]\])*)\] FROM DISK='((?:[^']|'')*)'$");
            if (!restore.Success)
            {
                Error(writer, 50000, "Only RESTORE DATABASE is supported.");
                return;
            }
            string path = restore.Groups[2].Value.Replace("''", "'");
            byte[] backup;
            try
            {
                backup = File.ReadAllBytes(path);
            }
            catch (Exception e)
            {
                Error(writer, 3201, "Cannot open backup device '" + path + "'. " + e.Message);
                return;
            }
            // The backup bytes are written unchanged as the .mdf file, unlike SQL Server, which
            // reads the backup format and rejects a file that is not a backup.
            File.WriteAllBytes(Path.Combine(dataDir, restore.Groups[1].Value.Replace("]]", "]") + ".mdf"), backup);
            Done(writer, 0);
        }

        private static void Error(BinaryWriter writer, int number, string message)
        {
            writer.Write((byte)0xAA);
            writer.Write((ushort)(14 + message.Length * 2));
            writer.Write(number);
            writer.Write(new byte[] { 1, 16 });
            writer.Write((ushort)message.Length);
            writer.Write(Encoding.Unicode.GetBytes(message));
            writer.Write(new byte[] { 0, 0 });
            writer.Write(1);
            Done(writer, 2);
        }

        private static void Done(BinaryWriter writer, ushort status)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(0L);
        }
    }
}
