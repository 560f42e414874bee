using System;
using System.IO;
using SqlServerStandIn;

namespace TblCopy.Tests
{
    /// <summary>
    /// A SQL Server stand-in of the test's own on a free port, seeded with scripts.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public readonly Server Server = new Server();

        public StandIn(params string[] scripts)
        {
            foreach (var script in scripts)
            {
                Server.RunScript(script);
            }
            Server.Start(0);
        }

        public static string Example(string name) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "examples", name));

        public string ConnectionString(string database) =>
            $"Data Source=127.0.0.1,{Server.Port};Initial Catalog={database};User ID=tester;Password=secret;Encrypt=false";

        public void Dispose() => Server.Stop();
    }
}
