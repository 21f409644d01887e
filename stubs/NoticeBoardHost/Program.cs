// Stand-in for the program that hosts the order panel, not the real host: it starts the panel,
// sends each line typed on standard input as one message over the pipe NoticeBoard_<panel pid>,
// and prints each message the panel sends.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace NoticeBoardHost
{
    class Program
    {
        static void Main(string[] args)
        {
            Process panel = Process.Start(args[0]);
            NamedPipeServerStream pipe = new NamedPipeServerStream("NoticeBoard_" + panel.Id, PipeDirection.InOut, 1,
                PipeTransmissionMode.Message, PipeOptions.Asynchronous);
            pipe.WaitForConnection();
            Console.WriteLine("Panel " + panel.Id + " connected");
            Thread reader = new Thread(() => printMessages(pipe));
            reader.IsBackground = true;
            reader.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                byte[] data = Encoding.Unicode.GetBytes(line);
                pipe.Write(data, 0, data.Length);
            }
        }

        static void printMessages(NamedPipeServerStream pipe)
        {
            byte[] buffer = new byte[4096];
            MemoryStream message = new MemoryStream();
            try
            {
                int n;
                while ((n = pipe.Read(buffer, 0, buffer.Length)) > 0)
                {
                    message.Write(buffer, 0, n);
                    if (!pipe.IsMessageComplete) continue;
                    Console.WriteLine(Encoding.Unicode.GetString(message.ToArray()));
                    message.SetLength(0);
                }
            }
            catch (IOException)
            {
            }
            Console.WriteLine("The panel has closed the pipe");
            Environment.Exit(0);
        }
    }
}
