/*
 * Main chooses between serving the web UI and a one-shot console automation run, and builds the
 * web host in both cases so that automation can use its service container. In automation mode it
 * reads flag values from the command line, builds a principal for a fixed admin user, runs the
 * AutomationRunner through RunAutomationScript and ends the process with an exit code. The static
 * Mode, GlobalForAutomation and DalvoVikUrls are shared with the rest of the program: Startup
 * reads Mode and DalvoVikUrls, and the session service provider hands out GlobalForAutomation
 * outside GUI mode. Mode is assigned before Build, and DalvoVikUrls is filled inside
 * CreateWebHostBuilder, so both hold their final values by the time Startup reads them.
 */
using DalvoVik.Business;
using DalvoVik.Controllers;
using DalvoVik.Database.Models;
using DalvoVik.Models;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Security.Claims;

namespace DalvoVik
{
    public class Program
    {
        public static string Mode { get; set; }
        public static Global GlobalForAutomation { get; set; }
        public static string[] DalvoVikUrls = new string[] { "http://*:5001" };
        public static void Main(string[] args)
        {
            // Only an exact first argument of "-automationfile" selects automation mode; no
            // arguments, or any other first argument, gives "gui". For example,
            // ["-automationfile", "run.txt"] gives the mode "-automationfile".
            string mode = args.Length > 0 ? args[0] == "-automationfile" ? args[0] : "gui" : "gui";
            Mode = mode;
            var webHostconfig = CreateWebHostBuilder(args).Build();

            if (mode != "gui")
            {
                // This instance is what the session service provider returns for Global whenever
                // Mode is not "gui", so every automation session shares it.
                GlobalForAutomation = new Global() { AutomationIsRunning = true };
                Global.isConsole = true;
                string automationInput = "";
                string automationMapping = "";
                string automationExportLoc = "";
                string automationIsAppend = "";
                string automationDataVersion = "";
                // Each flag is found by a case-insensitive substring search over all arguments,
                // and its value is the argument that follows the first match. For example, with
                // ["-automationfile", "run.txt", "-input", "in.csv"] the flag is at index 2 and
                // the value is "in.csv". A flag given as the last argument leaves its value empty.
                if (Array.FindIndex(args, t => t.IndexOf("-input", StringComparison.InvariantCultureIgnoreCase) >= 0) >= 0)
                {
                    int st = Array.FindIndex(args, t => t.IndexOf("-input", StringComparison.InvariantCultureIgnoreCase) >= 0) + 1;
                    automationInput = args.Length <= st ? "" : args[st];
                }

                if (Array.FindIndex(args, t => t.IndexOf("-mapping", StringComparison.InvariantCultureIgnoreCase) >= 0) >= 0)
                {
                    int st = Array.FindIndex(args, t => t.IndexOf("-mapping", StringComparison.InvariantCultureIgnoreCase) >= 0) + 1;
                    automationMapping = args.Length <= st ? "" : args[st];
                }

                if (Array.FindIndex(args, t => t.IndexOf("-exportloc", StringComparison.InvariantCultureIgnoreCase) >= 0) >= 0)
                {
                    int st = Array.FindIndex(args, t => t.IndexOf("-exportloc", StringComparison.InvariantCultureIgnoreCase) >= 0) + 1;
                    automationExportLoc = args.Length <= st ? "" : args[st];
                }

                if (Array.FindIndex(args, t => t.IndexOf("-dataVersion", StringComparison.InvariantCultureIgnoreCase) >= 0) >= 0)
                {
                    int st = Array.FindIndex(args, t => t.IndexOf("-dataVersion", StringComparison.InvariantCultureIgnoreCase) >= 0) + 1;
                    automationDataVersion = args.Length <= st ? "" : args[st];
                }

                if (Array.FindIndex(args, t => t.IndexOf("-append", StringComparison.InvariantCultureIgnoreCase) >= 0) >= 0)
                {
                    int st = Array.FindIndex(args, t => t.IndexOf("-append", StringComparison.InvariantCultureIgnoreCase) >= 0) + 1;
                    automationIsAppend = args.Length <= st ? "" : args[st];
                }

                // The argument right after the mode flag is taken as the script location, whether
                // or not it looks like a path.
                string location = args.Length > 1 ? args[1] : "";
                Console.WriteLine("DalvoVik Automation Mode");

                // The automation run has no login, so it acts as this built-in admin user.
                UserData userData = UserLoginService.GetUserData(new User
                {
                    Email = "systemadmin",
                    Role = "Admin",
                });

                ClaimsPrincipal claimsPrincipal = GetClaimsPrincipal(userData);

                var consoleRes = RunAutomationScript(location, automationInput, automationMapping, automationExportLoc, automationIsAppend, automationDataVersion, "console-automation-session", claimsPrincipal, GlobalForAutomation, webHostconfig.Services);

                if (consoleRes == ReturnCode.Success)
                {
                    Logger.Log("-----Automation Process completed successfully.-----\n\n", GlobalForAutomation);
                    Console.WriteLine("Automation Process completed successfully.");
                }
                else
                {
                    Logger.Log("-----Automation Process Failed.-----\n\n", GlobalForAutomation);
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine("Automation Process Failed.");
                    Console.ForegroundColor = ConsoleColor.White;
                }

                // Exits with code 0 on success and 1 on failure.
                Environment.Exit(consoleRes == ReturnCode.Success ? 0 : 1);
                return;
            }
            // In GUI mode the host runs and blocks until shutdown.
            webHostconfig.Run();
        }

        public static ClaimsPrincipal GetClaimsPrincipal(UserData userData)
        {
            // The principal is built straight from the service's claims, with no token involved,
            // for use by code that reads claims directly.
            var claims = UserLoginService.GetClaims(userData.UserName, userData);
            var principal = new ClaimsPrincipal(new ClaimsIdentity(claims));
            return principal;
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args)
        {
            try
            {
                var configBuilder = new ConfigurationBuilder()
                    .AddJsonFile("appsettings.json", optional: false)
                    .Build();
                var url = configBuilder.GetValue<string>("DalvoVikUrls");
                DalvoVikUrls = url.Split(";");
            }
            catch (Exception e)
            {
                Console.WriteLine("Error reading DalvoVikUrls from appsettings.json. " + e.Message);
            }

            return WebHost.CreateDefaultBuilder(args)
                    .UseStartup<Startup>()
                    .UseUrls(DalvoVikUrls);
        }

        public static ReturnCode RunAutomationScript(string location, string automationInput, string automationMapping, string automationExportLoc, string automationIsAppend, string automationDataVersion, string sessionId, ClaimsPrincipal claimsPrincipal, Global Global, IServiceProvider serviceProvider)
        {
            // A new client and runner are created for each call, and the log line marks the start
            // of the run in the Global instance's log.
            var client = new ClientApiCaller(serviceProvider, Global);
            AutomationRunner automationRunner = new AutomationRunner(client);

            Logger.Log($"-----Automation Run at {DateTime.Now}-----", Global);

            var resultValue = automationRunner.StartAutomation(location, automationInput, automationMapping, automationExportLoc, automationIsAppend, automationDataVersion, sessionId, claimsPrincipal);

            return resultValue;
        }
    }
}
