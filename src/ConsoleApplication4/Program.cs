using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ConsoleApplication4
{
    class Program
    {
        static int Main(string[] args)
        {
            // Five or six arguments match neither form, since an order takes exactly seven and a
            // cancel takes two.
            if ((args.Length < 7) && (args.Length > 4))
            {
                Console.WriteLine("Period(TXFL7)  B/S(Buy/Sell) Price Qty LMT/MKT ROD/IOC/FOK Daytrade:0/NoDaytrade:1");
                Console.WriteLine("Ex:");
                Console.WriteLine("## Order.exe TXFL7 B 11000 1 LMT ROD 1");
                Console.WriteLine("## Order.exe TXFL7 B 0 1 MKT IOC 1");
                Console.WriteLine("## Order.exe Delete KeyNo");
                Console.WriteLine("Delete KeyNo");
                return 1;
            }
            else if (args.Length < 2)
            {
                Console.WriteLine("Prodid(TXFL7)  B/S(Buy/Sell) Price Qty LMT/MKT ROD/IOC/FOK Daytrade:0/NoDaytrade:1");
                Console.WriteLine("Ex:");
                Console.WriteLine("## Order.exe TXFL7 S 11000 1 LMT ROD 1");
                Console.WriteLine("## Order.exe TXFL7 S 0 1 MKT IOC 1");
                Console.WriteLine("## Order.exe option,TXO07700L7 S 0 1 MKT IOC 1");
                Console.WriteLine("## Order.exe Delete KeyNo");
                Console.WriteLine("Delete KeyNo");
                return 1;
            }
            else if ((args.Length == 2) && (args[0] != "Delete"))
            {
                Console.WriteLine("Error,Want Delete?");
                return 1;
            }
            else
            {
                // The request goes to the local trading API service on UDP port 5556, and the
                // reply is read from the same client.
                IPEndPoint Remote = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 5556);
                UdpClient objUDP = new UdpClient();
                bool SendSuccess = false;
                objUDP.Client.ReceiveTimeout = 5000;

                while (SendSuccess == false)
                {
                    try
                    {
                        // For a limit order the price is sent last; for a market order the literal
                        // "M" replaces the price, so the price argument is ignored. Either is
                        // taken in any case; another type is refused.
                        if (args.Length == 7)
                        {
                            String SendStr = "";
                            if (args[4].ToUpper() == "LMT")
                                SendStr = "Order " + args[0] + " " + args[1] + " " + args[5] + " " + args[6] + " " + args[2] + " " + args[3];
                            else if (args[4].ToUpper() == "MKT")
                                SendStr = "Order " + args[0] + " " + args[1] + " " + args[5] + " " + args[6] + " M " + args[3];
                            else
                            {
                                Console.WriteLine("Error,Want LMT/MKT?");
                                return 1;
                            }

                            Byte[] senddata = Encoding.UTF8.GetBytes(SendStr);
                            objUDP.Send(senddata, senddata.Length, Remote);
                        }
                        else if (args.Length == 2)
                        {
                            Byte[] senddata = Encoding.UTF8.GetBytes("Delete " + args[0] + " " + args[1]);
                            objUDP.Send(senddata, senddata.Length, Remote);
                        }
                        else
                        {
                            // Three, four or more than seven arguments match neither form.
                            Console.WriteLine("請確認參數數量");
                            return 1;
                        }

                        try
                        {
                            Console.WriteLine(Encoding.UTF8.GetString(objUDP.Receive(ref Remote)));
                        }
                        catch (SocketException ex)
                        {
                            // TimedOut is raised when no reply arrives within the 5000 ms
                            // ReceiveTimeout; any other socket error is reported as the service
                            // not being open.
                            if (ex.SocketErrorCode == SocketError.TimedOut)
                                Console.WriteLine("Timeout");
                            else
                                Console.Write("請開啟Smart API");
                            // No reply means no order or cancel was confirmed.
                            return 1;
                        }
                        // Set only after a reply; if the send throws, the loop repeats every
                        // 10 ms until the send succeeds.
                        SendSuccess = true;
                    }
                    catch (Exception)
                    {
                        Console.Write("請開啟Smart API");
                    }

                    // 為讓回報能即時顯示, 暫停線程
                    Thread.Sleep(10);
                }
                return 0;
            }
        }
    }
}
