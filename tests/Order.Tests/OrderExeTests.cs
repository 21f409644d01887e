/*
 * Runs Order.exe as a child process and plays the trading service itself on loopback UDP port
 * 5556, so each test sees the exact request text Order.exe sends and chooses the reply. exchange
 * receives one datagram, answers it or not, then reads all standard output and waits for exit. The
 * argument-error theory instead checks that the process ends within four seconds with exit code 1
 * and that nothing reached the port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The tests share UDP port 5556, where the test itself plays the trading service.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Order.Tests
{
    public class OrderExeTests
    {
        /// <summary>
        /// For a base directory ending in bin/Debug/net8.0/, Parent.Name is Debug and the five
        /// steps up leave the tests folder, giving
        /// src/ConsoleApplication4/bin/Debug/net48/Order.exe.
        /// </summary>
        static readonly string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "../../../../../src/ConsoleApplication4/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name,
            "net48/Order.exe"));

        static Process start(string[] args)
        {
            // On other platforms the exe runs under mono, with its path as mono's first argument.
            ProcessStartInfo psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? exe : "mono");
            if (!OperatingSystem.IsWindows()) psi.ArgumentList.Add(exe);
            foreach (string a in args) psi.ArgumentList.Add(a);
            // LANG and the UTF-8 output encoding let the Chinese message in the theory compare
            // intact.
            psi.Environment["LANG"] = "C.UTF-8";
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.UseShellExecute = false;
            return Process.Start(psi);
        }

        static UdpClient service()
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5556));
            // If Order.exe never sends, Receive throws after ten seconds instead of hanging the
            // test.
            udp.Client.ReceiveTimeout = 10000;
            return udp;
        }

        // Runs Order.exe against the test's service; a null reply leaves it unanswered.
        static (string sent, string output, int code) exchange(string reply, params string[] args)
        {
            using UdpClient udp = service();
            using Process p = start(args);
            // Receive fills this with the endpoint Order.exe sent from, where the reply must go.
            IPEndPoint remote = null;
            string sent = Encoding.UTF8.GetString(udp.Receive(ref remote));
            if (reply != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(reply);
                udp.Send(data, data.Length, remote);
            }
            // Output is read to the end before waiting, so a full output pipe cannot stall the
            // child.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (sent, output, p.ExitCode);
        }

        [Fact]
        public void LimitOrderSendsThePriceAndPrintsTheReply()
        {
            var r = exchange("17", "TXFL7", "B", "11000", "1", "LMT", "ROD", "1");
            Assert.Equal("Order TXFL7 B ROD 1 11000 1", r.sent);
            Assert.Equal("17", r.output.Trim());
            Assert.Equal(0, r.code);
        }

        [Fact]
        public void MarketOrderSendsMInPlaceOfThePrice()
        {
            var r = exchange("18", "option,TXO07700L7", "S", "0", "1", "MKT", "IOC", "1");
            Assert.Equal("Order option,TXO07700L7 S IOC 1 M 1", r.sent);
            Assert.Equal("18", r.output.Trim());
        }

        [Fact]
        public void DeleteSendsTheKeyNo()
        {
            var r = exchange("Nodata", "Delete", "123");
            Assert.Equal("Delete Delete 123", r.sent);
            Assert.Equal("Nodata", r.output.Trim());
            Assert.Equal(0, r.code);
        }

        [Fact]
        public void NoReplyPrintsTimeout()
        {
            var r = exchange(null, "Delete", "123");
            Assert.Equal("Timeout", r.output.Trim());
        }

        [Theory]
        [InlineData("Prodid(TXFL7)")]
        [InlineData("Period(TXFL7)", "TXFL7", "B", "11000", "1", "LMT")]
        [InlineData("Error,Want Delete?", "X", "1")]
        [InlineData("請確認參數數量", "TXFL7", "B", "11000")]
        public void ArgumentErrorsEndAtOnceWithoutSending(string message, params string[] args)
        {
            using UdpClient udp = service();
            using Process p = start(args);
            Assert.True(p.WaitForExit(4000));
            Assert.StartsWith(message, p.StandardOutput.ReadToEnd());
            Assert.Equal(1, p.ExitCode);
            // Zero available bytes shows that Order.exe sent no datagram before exiting.
            Assert.Equal(0, udp.Available);
        }
    }
}
