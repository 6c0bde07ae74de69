// Stands in for the A4500B site controller, which cannot be had here:
// A4500BStandIn.exe [port] [password] serves on 127.0.0.1 until its process is stopped.
using System;
using System.Threading;

namespace A4500BStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 23;
            string password = args.Length > 1 ? args[1] : "";

            ControllerStandIn controller = new ControllerStandIn(port, password);
            Console.WriteLine("A4500B stand-in listening on 127.0.0.1:{0}", controller.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
