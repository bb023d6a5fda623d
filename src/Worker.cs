/*
 * Runs the ladle status export on a fixed interval as a hosted background service. Each cycle
 * calls the helper to read, build and write the XML, logs any failure and carries on, then waits
 * the configured number of minutes. Cancelling the stopping token ends the loop. The procedure
 * service comes from a scope the worker opens in its constructor and keeps until Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LadleStatusXmlWriter.Helpers;
using MESF.Core.API.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LadleStatusXmlWriter
{
    public class Worker : BackgroundService
    {
        private readonly IServiceScope _scope;
        private readonly ExecutionProcedureService _executionService;
        private readonly ILogger<Worker> _logger;
        private readonly int _intervalMinutes;
        private readonly string _outputFolder;
        private readonly string _fileName;

        public Worker(
            ILogger<Worker> logger,
            IConfiguration configuration,
            IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            _scope = scopeFactory.CreateScope();
            _executionService = _scope.ServiceProvider.GetRequiredService<ExecutionProcedureService>();

            var section = configuration.GetSection("LadleStatusXmlWriter");
            // Missing, non-numeric, zero or negative values fall back to 10 minutes; for example,
            // 5 stays 5, while abc or -2 become 10.
            if (!int.TryParse(section["IntervalMinutes"], out _intervalMinutes) || _intervalMinutes <= 0)
            {
                _intervalMinutes = 10;
            }
            _outputFolder = section["OutputFolder"] ?? string.Empty;
            _fileName = string.IsNullOrWhiteSpace(section["FileName"]) ? "LadleStatus.xml" : section["FileName"]!;

            _logger.LogInformation(
                "LadleStatusXmlWriter configured: every {min} min -> {folder}\\{file}",
                _intervalMinutes, _outputFolder, _fileName);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Yields first so the synchronous database call below doesn't hold up host startup,
            // which waits until ExecuteAsync reaches its first incomplete await.
            await Task.Yield();

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var status = LadleXmlHelper.GetLadleStatus(_executionService, _logger);
                    if (status != null)
                    {
                        var xml = LadleXmlHelper.BuildXml(status);
                        LadleXmlHelper.WriteAtomic(xml, _outputFolder, _fileName, _logger);
                        _logger.LogInformation(
                            "Ladle status written: {count} ladles, TimeSent {timeSent:yyyy-MM-ddTHH:mm:ss}",
                            status.Ladles.Count, status.TimeSent);
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only cancellation caused by shutdown ends the loop here; any other
                    // cancellation falls through to the general handler, and the loop continues.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "LadleStatusXmlWriter cycle failed");
                }

                try
                {
                    // Cancelling the token during the wait throws, which ends the loop without
                    // logging an error.
                    await Task.Delay(TimeSpan.FromMinutes(_intervalMinutes), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        public override void Dispose()
        {
            // Disposes the scope, releasing the services resolved from it, before the base class
            // cleanup runs.
            _scope.Dispose();
            base.Dispose();
        }
    }
}
