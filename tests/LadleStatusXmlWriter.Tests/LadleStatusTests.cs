/*
 * Integration tests run the real host from Program.CreateHostBuilder against a live NSB database.
 * They check the XML export, the null results of LadleXmlHelper.GetLadleStatus on faulty procedure
 * output, the atomic file replace and the log push of the compiled program. BuildHost appends an
 * OutputFolder override so each test writes to its own folder under a per-run temp directory. Sql
 * takes its connection string from that host's configuration, so a host must exist before rows are
 * seeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using LadleStatusXmlWriter.Helpers;
using MESF.Core.API.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using MySqlConnector;
using Xunit;

namespace LadleStatusXmlWriter.Tests
{
    /// <summary>
    /// The tests share the NSB database that stubs/mariadb.sh starts, so they stay in one class,
    /// which xunit runs one test at a time.
    /// </summary>
    public class LadleStatusTests
    {
        /// <summary>
        /// The six placeholders follow Sql's naming by argument index, and the values fill the
        /// table's columns in order.
        /// </summary>
        private const string InsertLadle = "INSERT INTO NSB.Ladles VALUES (@p0, @p1, @p2, @p3, @p4, @p5)";
        /// <summary>
        /// Static, so it is computed once per run; the dash-free GUID keeps separate runs from
        /// sharing a folder.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "ladle-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The OutputFolder switch goes after the caller's args, so it overrides any earlier
        /// OutputFolder value passed on the command line.
        /// </summary>
        private static IHost BuildHost(string folder, params string[] args) =>
            Program.CreateHostBuilder(
                args.Append($"--LadleStatusXmlWriter:OutputFolder={folder}").ToArray(),
                new ConfigurationBuilder().Build()).Build();

        private static void Sql(IHost host, string sql, params object?[] values)
        {
            // A fresh connection is opened for every statement and disposed when the method
            // returns.
            using var connection = new MySqlConnection(host.Services.GetRequiredService<IConfiguration>().GetConnectionString("MES"));
            connection.Open();
            using var command = new MySqlCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                // Argument i binds to @p{i}, so values must be passed in placeholder order.
                command.Parameters.AddWithValue($"@p{i}", values[i]);
            }
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// CallerFilePath supplies this source file's path at compile time, and going up two
        /// directories from it reaches the repository root. Call it without an argument.
        /// </summary>
        private static string Repo([CallerFilePath] string file = "") =>
            Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

        [Fact]
        public async Task StartedHostWritesTheProcedureLadlesToTheDefaultFileName()
        {
            var folder = Path.Combine(Folder, "export");
            // The empty FileName makes the host fall back to its default name, which is checked
            // below.
            using var host = BuildHost(folder, "--LadleStatusXmlWriter:FileName=");
            Sql(host, "DELETE FROM NSB.Ladles");
            Sql(host, InsertLadle, 7, "Ready", 12, 3, 400, 90);
            // The null fields are expected back as an empty string for the text column and 0 for
            // the numeric ones.
            Sql(host, InsertLadle, 3, null, null, 5, null, 30);

            await host.StartAsync();
            var path = Path.Combine(folder, "LadleStatus.xml");
            // Polls for at most 300 × 100 ms = 30 s before giving up.
            for (var i = 0; i < 300 && !File.Exists(path); i++)
            {
                await Task.Delay(100);
            }
            await host.StopAsync();

            var root = XDocument.Load(path).Root!;
            Assert.Matches(@"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}$", root.Element("TimeSent")!.Value);
            // The rows were inserted as 7 then 3 but are expected as 3 then 7, so the order comes
            // from the procedure or the export, not from insertion.
            Assert.Equal(
                new[] { "3||0|5|0|30", "7|Ready|12|3|400|90" },
                root.Element("Ladles")!.Elements("Ladle").Select(l => string.Join("|", l.Elements().Select(e => e.Value))));
        }

        [Fact]
        public void FailedOrIncompleteReadsReturnNullSoNothingIsWritten()
        {
            using var host = BuildHost(Folder);
            using var scope = host.Services.CreateScope();
            var service = scope.ServiceProvider.GetRequiredService<ExecutionProcedureService>();
            Sql(host, "DELETE FROM NSB.Ladles");
            Sql(host, InsertLadle, 7, "Ready", 12, 3, 400, 90);
            try
            {
                // Fails after both result sets, so only ErrorMessage tells.
                Sql(host, "CREATE OR REPLACE PROCEDURE NSB.GetLadleStatus() BEGIN SELECT * FROM NSB.Ladles; SELECT NOW() AS TimeSent; SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'MES offline'; END");
                Assert.Null(LadleXmlHelper.GetLadleStatus(service, NullLogger.Instance));
                // A single result set is returned, so the TimeSent part is missing.
                Sql(host, "CREATE OR REPLACE PROCEDURE NSB.GetLadleStatus() SELECT * FROM NSB.Ladles");
                Assert.Null(LadleXmlHelper.GetLadleStatus(service, NullLogger.Instance));
                // Both result sets come back, but the second names its column Sent instead of
                // TimeSent.
                Sql(host, "CREATE OR REPLACE PROCEDURE NSB.GetLadleStatus() BEGIN SELECT * FROM NSB.Ladles; SELECT NOW() AS Sent; END");
                Assert.Null(LadleXmlHelper.GetLadleStatus(service, NullLogger.Instance));
            }
            finally
            {
                // Loads the stand-in's own procedure again.
                Process.Start("bash", new[] { Path.Combine(Repo(), "stubs", "mariadb.sh") })!.WaitForExit();
            }
            Sql(host, "DELETE FROM NSB.Ladles");
            // With the normal procedure restored but the table empty, the read must still give
            // null.
            Assert.Null(LadleXmlHelper.GetLadleStatus(service, NullLogger.Instance));
        }

        [Fact]
        public void WriteAtomicReplacesTheFileAndLeavesNoTmp()
        {
            var folder = Path.Combine(Folder, "atomic");
            // The folder is never created here, so this call must create it itself.
            LadleXmlHelper.WriteAtomic("<Old />", folder, "LadleStatus.xml", NullLogger.Instance);
            LadleXmlHelper.WriteAtomic("<New />", folder, "LadleStatus.xml", NullLogger.Instance);

            Assert.Equal("<New />", File.ReadAllText(Path.Combine(folder, "LadleStatus.xml")));
            // Only the target file may remain, with no temporary file left behind.
            Assert.Equal(new[] { "LadleStatus.xml" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public async Task ProgramPushesItsLogToLokiWithLabelsAndLogin()
        {
            // Listens on the LokiUrl of appsettings.json.
            using var listener = new HttpListener();
            // This port must match the configured push URL, or no request arrives and the
            // 30-second wait fails.
            listener.Prefixes.Add("http://localhost:3100/");
            listener.Start();
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LadleStatusXmlWriter.dll"));
            start.ArgumentList.Add($"--LadleStatusXmlWriter:OutputFolder={Path.Combine(Folder, "loki")}");
            using var program = Process.Start(start)!;
            try
            {
                // Only the first push request is inspected.
                var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
                var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = 204;
                context.Response.Close();

                Assert.Equal("/loki/api/v1/push", context.Request.Url!.AbsolutePath);
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("ladle:ladle")), context.Request.Headers["Authorization"]);
                var stream = JsonDocument.Parse(body).RootElement.GetProperty("streams")[0];
                Assert.Equal("ladle-status-xml-writer", stream.GetProperty("stream").GetProperty("app").GetString());
                Assert.Equal(Environment.MachineName, stream.GetProperty("stream").GetProperty("machine_name").GetString());
                // Each values entry pairs a timestamp with a log line, so index 1 holds the text.
                Assert.Contains("Starting LadleStatusXmlWriter...", stream.GetProperty("values")[0][1].GetString());
            }
            finally
            {
                // Kill(true) ends the whole process tree, whether or not the assertions passed.
                program.Kill(true);
            }
        }
    }
}
