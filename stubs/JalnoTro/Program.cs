// Stand-in for the JalnoTro signing service: serves the SOAP the plug-ins send on a loopback prefix
// until stopped. Usage: dotnet run --project stubs/JalnoTro -- http://127.0.0.1:5080/
using System;
using System.Threading;
using JalnoTro;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
using JalnoTroServer server = new JalnoTroServer(prefix);
Console.WriteLine("JalnoTro stand-in listening on {0} (site root URL {1}); Ctrl+C stops it.", prefix, server.RootUrl);
ManualResetEvent stop = new ManualResetEvent(false);
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
stop.WaitOne();
