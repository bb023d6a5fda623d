/*
 * Starts the ladle status writer as a generic host that can also run as a Windows service. Main
 * builds the configuration and installs a Serilog bootstrap logger that ships to Grafana Loki. It
 * then builds and runs the host, whose only hosted service is Worker, and routes host logging
 * through the same logger. Main returns 0 on normal shutdown and 1 when building or running the
 * host throws, and it flushes the log in both cases.
 */
using System;
using System.Threading.Tasks;
using LadleStatusXmlWriter;
using MESF.Core.API.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Hosting;
using Serilog.Settings.Configuration;
using Serilog.Sinks.Grafana.Loki;

namespace LadleStatusXmlWriter
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
            var configuration = CreateConfiguration(environment);

            var logger = CreateLogger(configuration);
            // Set before the try block so that startup failures below are logged through Serilog.
            Log.Logger = logger;

            try
            {
                Log.Information("Starting LadleStatusXmlWriter...");

                var host = CreateHostBuilder(args, configuration)
                    .ConfigureLogging((context, builder) =>
                    {
                        Log.Logger = logger;
                        // dispose false keeps the host from disposing the shared logger;
                        // Log.CloseAndFlush in the finally block does that once.
                        builder.AddSerilog(logger, dispose: false);
                    })
                    .Build();

                await host.RunAsync();
                return 0;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Host terminated unexpectedly");
                return 1;
            }
            finally
            {
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Later sources win, so appsettings.json, which must exist, overrides environment
        /// variables, and the environment file overrides both. With DOTNET_ENVIRONMENT set to
        /// Staging it loads appsettings.Staging.json; when the variable is unset the name becomes
        /// appsettings..json, which is optional and simply not found.
        /// </summary>
        private static IConfigurationRoot CreateConfiguration(string? env) =>
            new ConfigurationBuilder()
                .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                .AddEnvironmentVariables()
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile($"appsettings.{env}.json", optional: true)
                .Build();

        /// <summary>
        /// ClearProviders runs before the ConfigureLogging delegate added in Main, because host
        /// delegates run in registration order, so Serilog is left as the only provider.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args, IConfiguration configuration) =>
            Host.CreateDefaultBuilder(args)
                .UseWindowsService(options => { options.ServiceName = "LadleStatusXmlWriter"; })
                .ConfigureAppConfiguration(conf =>
                {
                    conf.SetBasePath(AppDomain.CurrentDomain.BaseDirectory);
                })
                .ConfigureLogging(logging => logging.ClearProviders())
                .ConfigureServices(services =>
                {
                    // Registered as scoped, so the singleton Worker resolves it from a scope it
                    // creates itself.
                    services.AddScoped<ExecutionProcedureService>();
                    services.AddHostedService<Worker>();
                });

        private static ReloadableLogger CreateLogger(IConfigurationRoot configuration)
        {
            // The Loki endpoint and credentials come from the Serilog section; missing values fall
            // back to a built-in default endpoint and empty credentials.
            var lokiUrl = configuration["Serilog:LokiUrl"] ?? "http://localhost:3100";
            return new LoggerConfiguration()
                .Enrich.FromLogContext()
                .ReadFrom.Configuration(configuration)
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Warning)
                .WriteTo.GrafanaLoki(
                    lokiUrl,
                    labels: new[]
                    {
                        new LokiLabel { Key = "app", Value = "ladle-status-xml-writer" },
                        new LokiLabel { Key = "machine_name", Value = Environment.MachineName },
                    },
                    credentials: new LokiCredentials
                    {
                        Login = configuration["Serilog:LokiCredentials:Login"] ?? string.Empty,
                        Password = configuration["Serilog:LokiCredentials:Password"] ?? string.Empty
                    })
                .CreateBootstrapLogger();
        }
    }
}
