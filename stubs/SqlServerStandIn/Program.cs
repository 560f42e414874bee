// Stand-in for SQL Server (test and development use only). Start:
//   dotnet run --project stubs/SqlServerStandIn -- --port 14330 --script examples/source.sql
using System;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new Server();
            int port = 1433;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--script") server.RunScript(File.ReadAllText(args[i + 1]));
                else throw new ArgumentException("Unknown option " + args[i] + "; use --port N and --script file.sql");
            }
            server.Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
