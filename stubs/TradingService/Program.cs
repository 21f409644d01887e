// Stand-in for the local trading API service that Order.exe talks to: it keeps the orders it is
// sent under new KeyNos and deletes them on request. It places nothing on any market.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TradingService
{
    class Program
    {
        static void Main()
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 5556));
            Dictionary<string, string> orders = new Dictionary<string, string>();
            int nextKey = 1;
            Console.WriteLine("Listening on 127.0.0.1:5556");
            while (true)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                string request = Encoding.UTF8.GetString(udp.Receive(ref remote));
                string[] words = request.Split(' ');
                string reply;
                if (words[0] == "Order" && words.Length == 7)
                {
                    reply = (nextKey++).ToString();
                    orders[reply] = request;
                }
                else if (words[0] == "Delete")
                {
                    // Order.exe sends "Delete Delete <KeyNo>".
                    string key = words[words.Length - 1];
                    reply = orders.Remove(key) ? "Deleted " + key : "Nodata";
                }
                else
                {
                    reply = "Error";
                }
                Console.WriteLine(request + " -> " + reply);
                byte[] data = Encoding.UTF8.GetBytes(reply);
                udp.Send(data, data.Length, remote);
            }
        }
    }
}
