/*
 * Runs as a hosted background loop that asks TelemetryManagementService to clean telemetry at
 * startup, then again after each 120-minute wait until the host stops. Each run resolves the
 * service in a fresh DI scope, so scoped dependencies last only for that run. The returned message
 * is written to the console, in red when the status is not 200.
 */
using DalvoVik.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;

namespace DalvoVik.Services
{
    public class TelemetryCleaningService : BackgroundService
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Measured from the end of one run to the start of the next.
        /// </summary>
        private readonly TimeSpan _interval = TimeSpan.FromMinutes(120);

        public TelemetryCleaningService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Console.WriteLine("Telemetry cleaning is starting.");
            stoppingToken.Register(() => Console.WriteLine("Telemetry cleaning is stopping."));

            while (!stoppingToken.IsCancellationRequested)
            {
                await CleanTelemetry();
                await Task.Delay(_interval, stoppingToken);
            }

            Console.WriteLine("Telemetry cleaning has been stopped.");
        }

        /// <summary>
        /// Any exception from resolving or running the cleanup is printed and swallowed, so the
        /// loop in ExecuteAsync keeps going.
        /// </summary>
        private async Task CleanTelemetry()
        {
            try
            {
                using (var scope = _serviceProvider.CreateScope())
                {
                    var telemetryService = scope.ServiceProvider.GetRequiredService<TelemetryManagementService>();
                    // Any result that is not an ObjectResult becomes null here and takes the red
                    // branch.
                    var result = await telemetryService.CleanTelemetry() as ObjectResult;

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
                Console.WriteLine("Error: " + ex.Message);
                Console.ResetColor();
            }
        }
    }
}
