// Replacement of the video service's API: `mono ApiServer.exe <port> <data file>` serves the data file on http://127.0.0.1:<port>/.
using System;
using System.Threading;

namespace ApiServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8778;
            var dataFile = args.Length > 1 ? args[1] : "data.json";
            new Server().Start(port, dataFile);
            Console.WriteLine("API replacement on http://127.0.0.1:" + port + "/ serving " + dataFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
