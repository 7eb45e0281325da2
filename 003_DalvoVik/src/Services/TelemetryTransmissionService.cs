/*
 * Runs as a hosted background loop that, while EnableTelemetry is true, asks
 * TelemetryManagementService to transmit telemetry at startup and after each configured wait until
 * the host stops. Each run resolves the service in its own DI scope and prints the returned
 * message, in red when the status is not 200. Failures are caught at two levels, so one bad run
 * never ends the loop.
 */
using DalvoVik.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace DalvoVik.Services
{
    public class TelemetryTransmissionService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IConfiguration _configuration;

        public TelemetryTransmissionService(IServiceProvider serviceProvider, IConfiguration configuration)
        {
            _serviceProvider = serviceProvider;
            _configuration = configuration;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Console.WriteLine("Telemetry transmission is starting.");

            // Both settings are read once at startup, so changing them takes a restart. A missing
            // section binds to its default, leaving telemetry off and the interval at zero
            // minutes, which runs transmissions back to back.
            var enableTelemetry = _configuration.GetSection("EnableTelemetry").Get<bool>();
            var interval = TimeSpan.FromMinutes(_configuration.GetSection("TelemetryIntervalMinutes").Get<int>());

            stoppingToken.Register(() => Console.WriteLine("Telemetry transmission is stopping."));

            // With telemetry disabled the body never runs, and the method logs the stop message
            // and returns at once.
            while (!stoppingToken.IsCancellationRequested & enableTelemetry)    
            {
                try
                {
                    await TransmitTelemetry();
                }
                catch
                {
                }

                await Task.Delay(interval, stoppingToken);
            }

            Console.WriteLine("Telemetry transmission has been stopped.");
        }

        /// <summary>
        /// Errors from resolving or calling the service are printed in red and swallowed.
        /// </summary>
        private async Task TransmitTelemetry()
        {
            try
            {
                using (var scope = _serviceProvider.CreateScope())
                {
                    var telemetryService = scope.ServiceProvider.GetRequiredService<TelemetryManagementService>();

                    // Any result that is not an ObjectResult becomes null here and goes to the red
                    // branch.
                    var result = await telemetryService.TransmitTelemetry() as ObjectResult;

                    if (result is not null && result.StatusCode == 200)
                    {
                        var response = result.Value.ToString();
                        Console.WriteLine(response ?? "");
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        var response = result.Value.ToString();
                        Console.WriteLine(response ?? "");
                        Console.ResetColor();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("An error occurred while transmitting telemetry: " + ex.Message);
                Console.ResetColor();
            }
        }
    }
}
