/*
 * Moves payroll journal rows from the JvAPI table into a ledger journal web API, one journal per
 * distinct GeneralTypeDescriptions value. For each value, Main queries that value's rows, requests
 * a token, posts a header and then posts each row as a line under the returned batch number. When
 * every line has posted, it copies the rows into a period history table and deletes them from
 * JvAPI. Requests, responses and timings are written back onto the JvAPI rows as the run goes. A
 * failed header or line ends the run and leaves that level's rows in JvAPI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using SST.Dapper;
using GlApiIntegration.Dto;
using Newtonsoft.Json;
using RestSharp;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using SST.Integration.Dto;

namespace GlApiIntegration
{
    class Program
    {

        /// <summary>
        /// Every query and update shares this string. It is built from the ServerName and Database
        /// settings, with a 5600-second connect timeout and MARS enabled.
        /// </summary>
        private static readonly string connectionString = "data source=" + ConfigurationManager.AppSettings["ServerName"] + ";" +
                                              "initial catalog=" + ConfigurationManager.AppSettings["Database"] +
                                              ";persist security info=True;" +
                                              "Connection Timeout=5600;" +
                                              "user id=sst;" +
                                              "password=<password>; " +
                                              "MultipleActiveResultSets=True;" +
                                              "App=" + "EntityFramework;";

        static async Task Main(string[] args)
        {

         string sepLine = "=============================================================================================";
        try
        {


            // Each distinct value becomes one journal. With no ORDER BY, the order in which levels
            // are processed is not fixed.
            List<string> distinctGeneralTypeDescriptions = DapperDataLayer.Query<string>(connectionString,
                "SELECT DISTINCT [GeneralTypeDescriptions] FROM [dbo].[JvAPI]");

            // These carry the first row's PYear and Period into BackupData, so all rows of a level
            // go to the history table named from that first row.
            int year = 0;
            int month = 0;


            foreach (string generalTypeDescription in distinctGeneralTypeDescriptions)
            {
                // The level value is embedded as an N'' literal with its quotes doubled. ORDER BY
                // EmployeeCode sets the order in which lines post.
                List<JvAPIDto> jvAPIDtos = DapperDataLayer.Query<JvAPIDto>(connectionString,
                    "SELECT " +
                    " [SerialAuto], [EmployeeCode], [AccountCode], [CostCenter], [LineValue], [MDT], [GeneralTypeDescriptions], [DebitCredit], [PYear], [Period],[CostCenterTypeJvText],[JvSemesterText],[PostingDate]" +
                    " FROM [dbo].[JvAPI] WHERE [GeneralTypeDescriptions]=N'" + generalTypeDescription?.Replace("'", "''") +
                    "' ORDER BY EmployeeCode ASC");
                year = jvAPIDtos.FirstOrDefault().PYear;
                month = jvAPIDtos.FirstOrDefault().Period;

                // A new token is requested for each level, and GetToken also overwrites
                // SyncTokenResponse on every JvAPI row.
                ResponseTokenDto responseTokenDto = await GetToken();

                // The first row's Period supplies the month in the header description.
                ResponseLedgerJournalHeaderDto responseLedgerJournalHeaderDto =
                    await PostLedgerJournalHeader(responseTokenDto.access_token, jvAPIDtos.FirstOrDefault().Period,
                        generalTypeDescription);


                // With no header object, Main returns at once, skipping backup, any later levels
                // and the closing prompt.
                if (responseLedgerJournalHeaderDto != null)
                    Console.WriteLine(
                        $"Header was added for management level '{generalTypeDescription}' at {DateTime.Now} with JournalBatchNumber: {responseLedgerJournalHeaderDto.JournalBatchNumber}");
                else
                    return;

                int lineNumber = 0;

                foreach (JvAPIDto item in jvAPIDtos)
                {
                    lineNumber++;
                    Console.Write($"\r{lineNumber} Lines posted of {jvAPIDtos.Count} Lines.");

                    // PostLedgerJournalHeader returns the parsed body whatever the status code. An
                    // empty JournalBatchNumber therefore marks a failed header here and ends the
                    // run before any line is sent.
                    if (string.IsNullOrEmpty(responseLedgerJournalHeaderDto.JournalBatchNumber))
                        return;

                    // Lines post one at a time in EmployeeCode order; a rejected line stops the run
                    // and the rows stay in JvAPI.
                    ResponseLedgerJournalLineDto responseLedgerJournalLineDto =
                        await PostLedgerJournalLines(responseTokenDto.access_token,
                            responseLedgerJournalHeaderDto.JournalBatchNumber, item);
                    if (responseLedgerJournalLineDto == null)
                        return;
                }

                // Ends the counter line that the carriage returns kept overwriting.
                Console.Write("\n");
                Console.WriteLine(
                    $"Lines of management level '{generalTypeDescription}' were added at {DateTime.Now} with JournalBatchNumber:{responseLedgerJournalHeaderDto.JournalBatchNumber}");
                Console.WriteLine(sepLine);
                Console.WriteLine(
                    $"History of management level '{generalTypeDescription}' transfer were started at {DateTime.Now} with JournalBatchNumber:{responseLedgerJournalHeaderDto.JournalBatchNumber}");
                // This is reached only after every line of the level has posted, so only fully
                // posted levels are moved out of JvAPI.
                BackupData(year, month, responseLedgerJournalHeaderDto.JournalBatchNumber, generalTypeDescription);
                Console.WriteLine(
                    $"History of management level '{generalTypeDescription}' transfer were finished at {DateTime.Now} with JournalBatchNumber:{responseLedgerJournalHeaderDto.JournalBatchNumber}");
                Console.WriteLine(sepLine);


                Console.WriteLine(sepLine);
            }


            // Reached only when every level has finished; ReadLine keeps the console open.
            Console.WriteLine("Data transfer was finished press ENTER to close this window .....");
            Console.ReadLine();

        }
        catch (Exception ex)
        {
            // Exceptions from the queries, token call, posting or backup land here and end the
            // run. Levels already backed up stay moved, and the level in progress keeps its rows
            // in JvAPI.
            Console.WriteLine(ex.Message);
            Console.ReadLine();
        }
            
        }

        /// <summary>
        /// The form body is built from the grant_type, client_id, client_secret and resource
        /// settings, and posted to the URL in the "token" setting (empty if unset).
        /// </summary>
        private static async Task<ResponseTokenDto> GetToken()
        {
            ResponseTokenDto responseToken = new ResponseTokenDto();
            try
            {
                RestClient client = new RestClient(ConfigurationManager.AppSettings["token"] ?? "");
                RestRequest request = new RestRequest(Method.POST);
                request.AddHeader("cache-control", "no-cache");
                request.AddHeader("content-type", "application/x-www-form-urlencoded");
                request.AddParameter("application/x-www-form-urlencoded",
                    "grant_type=" + ConfigurationManager.AppSettings["grant_type"] +
                    "&client_id=" + ConfigurationManager.AppSettings["client_id"] +
                    "&client_secret=" + ConfigurationManager.AppSettings["client_secret"] +
                    "&resource=" + ConfigurationManager.AppSettings["resource"], ParameterType.RequestBody);

                IRestResponse response = await client.ExecuteAsync(request);
                // This UPDATE has no WHERE clause, so the raw token response is stored on every
                // JvAPI row, including rows of other levels.
                DapperDataLayer.Execute(connectionString,
                    "UPDATE [dbo].[JvAPI] SET [SyncTokenResponse]=N'" + response.Content.Replace("'", "''") + "'");

                responseToken = JsonConvert.DeserializeObject<ResponseTokenDto>(response.Content);
            }
            catch (Exception e)
            {

                // Rethrows the exception unchanged, so token failures reach Main's handler.
                throw;
            }

            return responseToken;
        }

        /// <summary>
        /// Opens a new HttpClient per call, disposed when the method ends. It sends the trimmed
        /// level name as JournalName, while the log updates match rows on the untrimmed value as
        /// stored.
        /// </summary>
        private static async Task<ResponseLedgerJournalHeaderDto> PostLedgerJournalHeader(string token, int month, string generalTypeDescriptions)
        {
            RequestLedgerJournalHeaderDto requestLedgerJournalHeaderDto = new RequestLedgerJournalHeaderDto(month)
            {
                JournalName = generalTypeDescriptions.Trim(),
            };

            using HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

         
            string serializedRequest = JsonConvert.SerializeObject(requestLedgerJournalHeaderDto);
            StringContent content = new StringContent(serializedRequest,Encoding.UTF8, "application/json");

            // The request is stored before the POST, so it is recorded even when the call then
            // throws.
            DapperDataLayer.Execute(connectionString,
                "UPDATE [dbo].[JvAPI] SET [SyncHeaderRequest]=N'" + serializedRequest.Replace("'", "''") +
                "' WHERE [GeneralTypeDescriptions]=N'" + generalTypeDescriptions.Replace("'", "''") + "'");

            using HttpResponseMessage response = await client.PostAsync(ConfigurationManager.AppSettings["LedgerJournalHeader"] ?? "", content);
            string data = await response.Content.ReadAsStringAsync();

            // The response body is stored whatever the status code, giving a record of rejected
            // headers.
            DapperDataLayer.Execute(connectionString,
                "UPDATE [dbo].[JvAPI] SET [SyncHeaderResponse]=N'" + data.Replace("'", "''") +
                "' WHERE [GeneralTypeDescriptions]=N'" + generalTypeDescriptions.Replace("'", "''") + "'");


            WebApiResponse<ResponseLedgerJournalHeaderDto> result = new WebApiResponse<ResponseLedgerJournalHeaderDto>
            {
                IsSucceded = response.IsSuccessStatusCode,
                StatusCode = response.StatusCode
            };

            try
            {
                // A body that is not valid JSON throws from Newtonsoft; the rethrow sends it to
                // Main.
                result.Response = JsonConvert.DeserializeObject<ResponseLedgerJournalHeaderDto>(data);
            }
            catch (Exception e)
            {

                throw;
            }


            return result.Response;
        }

        /// <summary>
        /// Posts a single journal line under the given batch and records timing plus request and
        /// response on that row by SerialAuto. Returns null when the line is rejected.
        /// </summary>
        private static async Task<ResponseLedgerJournalLineDto> PostLedgerJournalLines(string token, string journalBatchNumber, JvAPIDto jvAPIDto)
        {
            // Uses JvAPIDto's derived values. A row with the credit symbol and LineValue 150
            // becomes DebitAmount 0 and CreditAmount 150, dated by FillMDT, with the cost center
            // rewritten by FillCostCenter.
            RequestLedgerJournalLineDto requestLedgerJournalLineDto = new RequestLedgerJournalLineDto(
                journalBatchNumber, jvAPIDto.FillDebitAmount, jvAPIDto.FillCreditAmount, jvAPIDto.FillMDT, jvAPIDto.FillAccountCode, jvAPIDto.FillCostCenter);

            using HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        
            string serializedRequest = JsonConvert.SerializeObject(requestLedgerJournalLineDto); 
            StringContent content = new StringContent(serializedRequest, Encoding.UTF8, "application/json");


            // The start time and request are written before sending, so a line whose call throws
            // still shows when it began.
            DapperDataLayer.Execute(connectionString,
            $"UPDATE [dbo].[JvAPI] SET [SyncStartDateTime]='{DateTime.Now:yyyy-MM-dd HH:mm:ss}', [SyncLineRequest]=N'{serializedRequest.Replace("'", "''")}' WHERE [SerialAuto]={jvAPIDto.SerialAuto}");

            using HttpResponseMessage response = await client.PostAsync(ConfigurationManager.AppSettings["LedgerJournalLine"] ?? "", content);

            string data =  await response.Content.ReadAsStringAsync();

            // The end time and response are stored for rejected lines too, since this runs before
            // the status is checked.
            DapperDataLayer.Execute(connectionString,
                $"UPDATE [dbo].[JvAPI] SET [SyncEndDateTime]='{DateTime.Now:yyyy-MM-dd HH:mm:ss}', [SyncLineResponse]=N'{data.Replace("'", "''")}' WHERE [SerialAuto]={jvAPIDto.SerialAuto}");

           


            WebApiResponse<ResponseLedgerJournalLineDto> result = new WebApiResponse<ResponseLedgerJournalLineDto>
            {
                IsSucceded = response.IsSuccessStatusCode,
                StatusCode = response.StatusCode
            };

            try
            {
                result.Response = JsonConvert.DeserializeObject<ResponseLedgerJournalLineDto>(data);
            }
            catch (Exception e)
            {

                throw;
            }


            // A non-success status returns null, which makes Main stop the run; the body is still
            // parsed first, so a non-JSON body throws instead.
            return result.IsSucceded ? result.Response : null;
        }

        private static void BackupData(int year, int month, string journalBatchNumber, string generalTypeDescription)
        {
            // Pads the month to two digits: month 3 gives "03" and month 11 gives "11". The
            // history table is JvAPI followed by the year and that month.
            string tableName = year + (month < 10 ? "0" + month : "" + month);
            StringBuilder sqlCmd = new StringBuilder();
            // The table is created on first use for a period; later levels of the same period
            // append to it.
            sqlCmd.AppendLine("IF NOT EXISTS(SELECT * FROM sys.tables WHERE name='" + "JvAPI" + tableName + "')");
            sqlCmd.AppendLine("BEGIN");
            sqlCmd.AppendLine("CREATE TABLE " + "JvAPI" + tableName +
                              "([SerialAuto] [int] NOT NULL, [AccountCode] [nvarchar](100) NULL, [CostCenter] [nvarchar](150) NULL, [EmployeeCode] [int] NULL, [LineValue] [float] NULL, [BandCode] [int] NULL, [Cost0] [nvarchar](20) NULL, [Cost1] [nvarchar](20) NULL, [Cost2] [nvarchar](20) NULL, [Cost3] [nvarchar](20) NULL, [Cost4] [nvarchar](20) NULL, [Cost5] [nvarchar](20) NULL, [LineDescription] [nvarchar](150) NULL, [JvDescriptions] [nvarchar](150) NULL, [MDT] [datetime] NULL, [GeneralTypeCode] [int] NULL, [GeneralTypeDescriptions] [nvarchar](200) NULL, [DebitCredit] [nvarchar](1) NULL, [SyncStartDateTime] [datetime] NULL, [SyncEndDateTime] [datetime] NULL, [SyncTokenResponse] [nvarchar](max) NULL, [SyncHeaderRequest] [nvarchar](max) NULL, [SyncHeaderResponse] [nvarchar](max) NULL, [SyncLineRequest] [nvarchar](max) NULL, [SyncLineResponse] [nvarchar](max) NULL, [PYear] [smallint] NULL, [Period] [tinyint] NULL, [CostCenterTypeJvText] [nvarchar](200) NULL, [JvSemesterText] [nvarchar](200) NULL, [PostingDate] [datetime] NULL, [JournalBatchNumber] [nvarchar](50) NULL) ON [PRIMARY]");
            sqlCmd.AppendLine("END");

            // Copies this level's rows of JvAPI, stamping each with this batch number.
            sqlCmd.AppendLine("INSERT INTO " + "JvAPI" + tableName +
                              " ([SerialAuto],[AccountCode],[CostCenter],[EmployeeCode],[LineValue],[BandCode],[Cost0],[Cost1],[Cost2],[Cost3],[Cost4],[Cost5],[LineDescription],[JvDescriptions],[MDT],[GeneralTypeCode],[GeneralTypeDescriptions],[DebitCredit],[SyncStartDateTime],[SyncEndDateTime],[SyncTokenResponse],[SyncHeaderRequest],[SyncHeaderResponse],[SyncLineRequest],[SyncLineResponse],[PYear],[Period],[CostCenterTypeJvText],[JvSemesterText],[PostingDate],[JournalBatchNumber])" +
                              " SELECT [SerialAuto],[AccountCode],[CostCenter],[EmployeeCode],[LineValue],[BandCode],[Cost0],[Cost1],[Cost2],[Cost3],[Cost4],[Cost5],[LineDescription],[JvDescriptions],[MDT],[GeneralTypeCode],[GeneralTypeDescriptions],[DebitCredit],[SyncStartDateTime],[SyncEndDateTime],[SyncTokenResponse],[SyncHeaderRequest],[SyncHeaderResponse],[SyncLineRequest],[SyncLineResponse],[PYear],[Period],[CostCenterTypeJvText],[JvSemesterText],[PostingDate],N'" +
                              journalBatchNumber?.Replace("'", "''") + "' FROM JvAPI WHERE [GeneralTypeDescriptions]=@GeneralTypeDescriptions");
            // Delete runs in the same batch as the insert, right after it, and leaves later levels'
            // rows in JvAPI.
            sqlCmd.AppendLine("DELETE JvAPI WHERE [GeneralTypeDescriptions]=@GeneralTypeDescriptions");

            // Only the level value goes in as a Dapper parameter; the table name and batch number
            // are spliced into the script text, which runs as one Execute call.
            DapperDataLayer.Execute(connectionString, sqlCmd.ToString(), new { GeneralTypeDescriptions = generalTypeDescription });
        }
    }
}
