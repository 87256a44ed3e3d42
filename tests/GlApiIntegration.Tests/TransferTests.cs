using System.Diagnostics;
using GlApiIntegration.Stubs;
using SST.Dapper;
using Xunit;

namespace GlApiIntegration.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in once with the schema; each test seeds JvAPI, starts the ERP stand-in
    /// when it needs it, runs the built program as a user does and reads back what it printed, what the
    /// ERP took and what the database holds.
    /// </summary>
    public class TransferTests : IClassFixture<TransferTests.Database>
    {
        private const string ConnectionString = "data source=127.0.0.1;initial catalog=Payroll;user id=sst;password=test;Connection Timeout=10";
        private const string Insert = "INSERT INTO [dbo].[JvAPI] ([SerialAuto],[AccountCode],[CostCenter],[EmployeeCode],[LineValue],[MDT],[GeneralTypeDescriptions],[DebitCredit],[PYear],[Period]) VALUES ";

        private static readonly string Root = FindRoot(AppContext.BaseDirectory);

        /// <summary>
        /// The built program, of the same configuration (bin/&lt;configuration&gt;/net10.0) as the tests.
        /// </summary>
        private static readonly string ProgramDll = Path.Combine(Root, "src", "bin",
            Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(AppContext.BaseDirectory))), "net10.0", "GlApiIntegration.dll");

        /// <summary>
        /// xUnit builds this fixture once for the class before the first test; the GUID file name
        /// gives each test run a new, empty database, and the listener threads are background
        /// threads that end with the test process.
        /// </summary>
        public class Database
        {
            public Database()
            {
                SqlServerStandIn sqlServer = new SqlServerStandIn(Path.Combine(Path.GetTempPath(), $"jvapi-{Guid.NewGuid():N}.db"));
                // The schema script runs before Start, so the tables exist before any client
                // connects.
                sqlServer.RunScript(Path.Combine(Root, "src", "Sql", "JvAPI.sql"));
                sqlServer.Start();
            }
        }

        public TransferTests()
        {
            // Two statements in one batch, split at "\n"; dropping JvAPI202611 also clears the
            // month table that earlier runs of the program filled.
            DapperDataLayer.Execute(ConnectionString, "DELETE FROM [dbo].[JvAPI]\nDROP TABLE IF EXISTS JvAPI202611");
        }

        [Fact]
        public void Transfer_PostsOneHeaderAndOneLinePerRowInEmployeeCodeOrder()
        {
            DapperDataLayer.Execute(ConnectionString, File.ReadAllText(Path.Combine(Root, "example", "JvAPI-rows.sql")));
            using ErpStandIn erp = new ErpStandIn();
            // Started after seeding and disposed by the using at the end of the test, which closes
            // the listener on port 5080.
            erp.Start();

            string output = RunProgram();

            Assert.Contains("3 Lines posted of 3 Lines.", output);
            Assert.Contains("Data transfer was finished press ENTER", output);
            // Assert.Single both checks that exactly one header was posted and returns it.
            Assert.Equal("Head Office", (string)Assert.Single(erp.Headers)["JournalName"]);
            Assert.Equal("Payroll - Nov", (string)erp.Headers[0]["Description"]);
            // EmployeeCode 1001, 1002, 1003: debit by 'd', debit by 'D', credit by 'C'; the row's
            // PostingDate before MDT, as TransDate in the PostingDateFormat setting.
            Assert.Equal(new[]
            {
                "610200|01|02|03 320 0 2026-11-25 2026-11-25T00:00:00Z",
                "610100|01|02|03|04|05|06|07|08|09|SAL|1002|S2 1500.25 0 2026-11-30 2026-11-30T00:00:00Z",
                "210500|||||||||||||| 0 1820.25 2026-11-30 2026-11-30T00:00:00Z",
            }, erp.Lines.Select(line => $"{line["AccountDisplayValue"]} {(double)line["DebitAmount"]} {(double)line["CreditAmount"]} {line["DocumentDate"]} {line["TransDate"]}"));
        }

        [Fact]
        public void SyncRecord_KeepsTokenHeaderAndLineExchangesOnEachRow()
        {
            DapperDataLayer.Execute(ConnectionString, Insert + "(1, N'610100', N'01', 1001, 100, '2026-11-30', N'O''Brien Staff', N'D', 2026, 11)\n"
                + Insert + "(2, N'210500', N'01', 1002, 100, '2026-11-30', N'O''Brien Staff', N'C', 2026, 11)");
            using ErpStandIn erp = new ErpStandIn();
            erp.Start();

            RunProgram();

            List<dynamic> rows = DapperDataLayer.Query<dynamic>(ConnectionString, "SELECT * FROM JvAPI202611 ORDER BY SerialAuto");
            Assert.Equal(2, rows.Count);
            foreach (dynamic row in rows)
            {
                Assert.Contains("\"access_token\"", (string)row.SyncTokenResponse);
                Assert.Contains("\"JournalName\":\"O'Brien Staff\"", (string)row.SyncHeaderRequest);
                // A fresh ErpStandIn numbers batches from 000001, so both rows here must share the
                // first and only header.
                Assert.Contains("\"JournalBatchNumber\":\"000001\"", (string)row.SyncHeaderResponse);
                Assert.Contains($"\"AccountDisplayValue\":\"{row.AccountCode}|01\"", (string)row.SyncLineRequest);
                Assert.Contains("\"LineNumber\"", (string)row.SyncLineResponse);
                Assert.NotNull(row.SyncStartDateTime);
                Assert.NotNull(row.SyncEndDateTime);
            }
        }

        [Fact]
        public void Archive_MovesEachLevelsRowsToTheMonthTableWithItsBatchAndAppendsLaterRuns()
        {
            using ErpStandIn erp = new ErpStandIn();
            // One ERP instance serves both runs, so batch numbers go on counting: run one gives
            // Staff 000001 and Workers 000002, run two gives the later Staff row 000003, which
            // must be appended to the month table beside the earlier rows.
            erp.Start();
            DapperDataLayer.Execute(ConnectionString, Insert + "(1, N'610100', N'01', 1001, 100, '2026-11-30', N'Staff', N'D', 2026, 11)\n"
                + Insert + "(3, N'610100', N'01', 1003, 100, '2026-11-30', N'Workers', N'D', 2026, 11)");
            RunProgram();
            DapperDataLayer.Execute(ConnectionString, Insert + "(2, N'610100', N'01', 1001, 100, '2026-11-30', N'Staff', N'D', 2026, 11)");
            RunProgram();

            Assert.Empty(DapperDataLayer.Query<int>(ConnectionString, "SELECT SerialAuto FROM [dbo].[JvAPI]"));
            Assert.Equal(new[] { "1 Staff 000001", "2 Staff 000003", "3 Workers 000002" },
                DapperDataLayer.Query<string>(ConnectionString, "SELECT SerialAuto || ' ' || GeneralTypeDescriptions || ' ' || JournalBatchNumber FROM JvAPI202611 ORDER BY SerialAuto"));
        }

        [Fact]
        public void Failures_PrintTheMessageAndLeaveTheRowsInJvApi()
        {
            // No ERP is listening yet, so this run cannot reach the sign-in; it must still print
            // something and leave row 1 in JvAPI.
            DapperDataLayer.Execute(ConnectionString, Insert + "(1, N'610100', N'01', 1001, 100, '2026-11-30', N'Staff', N'D', 2026, 11)");
            string unreachable = RunProgram().Trim();
            Assert.NotEqual("", unreachable);
            Assert.DoesNotContain("Header was added", unreachable);
            Assert.DoesNotContain("Data transfer was finished", unreachable);
            Assert.Equal(new[] { 1 }, DapperDataLayer.Query<int>(ConnectionString, "SELECT SerialAuto FROM [dbo].[JvAPI]"));

            // A description of three spaces: the run must post no line, not finish and keep row 2.
            DapperDataLayer.Execute(ConnectionString, "DELETE FROM [dbo].[JvAPI]\n" + Insert + "(2, N'610100', N'01', 1001, 100, '2026-11-30', N'   ', N'D', 2026, 11)");
            using ErpStandIn erp = new ErpStandIn();
            erp.Start();
            string refused = RunProgram();
            Assert.Empty(erp.Lines);
            Assert.DoesNotContain("Data transfer was finished", refused);
            Assert.Equal(new[] { 2 }, DapperDataLayer.Query<int>(ConnectionString, "SELECT SerialAuto FROM [dbo].[JvAPI]"));

            // The second line, with no main account, is refused: no history copy, both rows stay.
            DapperDataLayer.Execute(ConnectionString, "DELETE FROM [dbo].[JvAPI]\n" + Insert + "(3, N'610100', N'01', 1001, 100, '2026-11-30', N'Staff', N'D', 2026, 11)\n"
                + Insert + "(4, NULL, N'01', 1002, 100, '2026-11-30', N'Staff', N'C', 2026, 11)");
            Assert.DoesNotContain("Data transfer was finished", RunProgram());
            Assert.Equal(new[] { 3, 4 }, DapperDataLayer.Query<int>(ConnectionString, "SELECT SerialAuto FROM [dbo].[JvAPI] ORDER BY SerialAuto"));

            DapperDataLayer.Execute(ConnectionString, "DELETE FROM [dbo].[JvAPI]");
            // With JvAPI empty, the run still reaches the finishing message.
            Assert.Contains("Data transfer was finished", RunProgram());
        }

        /// <summary>
        /// Runs the built program from its own folder, with its own config, standard input closed.
        /// </summary>
        private static string RunProgram()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", ProgramDll)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(ProgramDll)
            };
            using Process process = Process.Start(start);
            // Closing standard input lets the program's wait for ENTER see end of input instead of
            // blocking the test.
            process.StandardInput.Close();
            // All output is read before WaitForExit, so the child can never block on a full output
            // pipe while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Walks up from the test output folder; if no ancestor holds the project, GetDirectoryName
        /// gives null at the root and Path.Combine throws.
        /// </summary>
        private static string FindRoot(string directory) =>
            File.Exists(Path.Combine(directory, "src", "GlApiIntegration.csproj")) ? directory : FindRoot(Path.GetDirectoryName(directory));
    }
}
