// Starts both stand-ins: SQL Server on 127.0.0.1:1433, kept in the SQLite file named first, after the
// T-SQL scripts named after it have run; and the ERP's sign-in and journal service on 127.0.0.1:5080.
using GlApiIntegration.Stubs;

if (args.Length == 0)
{
    Console.WriteLine("usage: dotnet run --project stubs -- <sqlite file> [T-SQL scripts to run first...]");
    return 1;
}

SqlServerStandIn sqlServer = new SqlServerStandIn(args[0]);
foreach (string script in args.Skip(1))
    sqlServer.RunScript(script);
sqlServer.Start();
new ErpStandIn().Start();
Console.WriteLine("SQL Server stand-in on 127.0.0.1:1433 and ERP stand-in on http://127.0.0.1:5080; Ctrl+C stops them.");
Thread.Sleep(Timeout.Infinite);
return 0;
