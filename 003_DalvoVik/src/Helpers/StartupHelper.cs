/*
 * Registers the web app's startup services as an IServiceCollection extension. It builds
 * configuration from an optional appsettings.json in the current directory plus environment
 * variables, and sets up Swagger, a scoped SQLite QIContext, and scoped repositories and services.
 * It also enables synchronous I/O for Kestrel and IIS, and builds a Serilog pipeline that passes
 * only telemetry-tagged events to TelemetrySinkHelper. As side effects it replaces the static
 * Log.Logger and adds two hosted services that run in the background for the app's lifetime.
 */
using DalvoVik.Controllers;
using DalvoVik.Database;
using DalvoVik.Repositories;
using DalvoVik.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DalvoVik.Helpers
{
    /// <summary>  
    /// Helper class for configuring services and middleware in the ASP.NET Core application startup.  
    /// </summary>  
    public static class StartupHelper
    {
        
        /// <summary>
        /// Calling this more than once adds the same registrations again and replaces Log.Logger
        /// again, so it belongs in a single startup path.
        /// </summary>
        public static void ConfigureServices(this IServiceCollection services)
        {
            #region Configure
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddEnvironmentVariables();
            // Environment variables are added after the JSON file, so a variable with the same key
            // overrides appsettings.json, and reloadOnChange keeps this root current if the file
            // is edited while running.
            IConfigurationRoot configuration = builder.Build();
            services.AddSwaggerGen(c =>
            {
                c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
                {
                    Title = "DalvoVik API",
                    Version = "v1"
                });

                // The XML documentation file is expected in the app base directory and named after
                // the executing assembly, so an assembly named X yields X.xml.
                var xmlFile = $"{Assembly.GetExecutingAssembly().GetName().Name}.xml";
                var xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                c.IncludeXmlComments(xmlPath);
            });
            // Both the context and its options are scoped, so each request scope gets its own
            // QIContext on Global.ConnectionString, and everything resolving QIContext in that
            // scope shares that one instance.
            services.AddDbContext<QIContext>(options => options.UseSqlite(Global.ConnectionString), ServiceLifetime.Scoped, ServiceLifetime.Scoped);

            #region Configure DI for application services

            // Configure repositories
            services.AddScoped<DataTypeSettingRepository>();
            services.AddScoped<HospitalRepository>();
            services.AddScoped<InputFilesRepository>();
            services.AddScoped<LookupCountyRepository>();
            services.AddScoped<LookupsRepository>();
            services.AddScoped<QiOptionsRepository>();
            services.AddScoped<UsersRepository>();
            services.AddScoped<UserTelemetryStatusRepository>();
            services.AddScoped<TelemetryRepository>();

            // Makes the root built above resolvable as IConfiguration, with one instance for the
            // app's lifetime.
            services.AddSingleton<IConfiguration>(configuration);

            // Configure services
            services.AddScoped<AreaLevelReportService>();
            services.AddScoped<AutomationListService>();
            services.AddScoped<BrowserService>();
            services.AddScoped<CodeSetReportService>();
            services.AddScoped<CrosswalkService>();
            services.AddScoped<DataCheckService>();
            services.AddScoped<DataLoaderService>();
            services.AddScoped<DocumentationService>();
            services.AddScoped<ExportFuncServices>();
            services.AddScoped<ExportMappedCsvService>();
            services.AddScoped<FileUploadService>();
            services.AddScoped<GenerateAutomationService>();
            services.AddScoped<GenerateIndicatorsService>();
            services.AddScoped<HelpService>();
            services.AddScoped<HospitalTableService>();
            services.AddScoped<ImportReadabilityService>();
            services.AddScoped<LandingService>();
            services.AddScoped<MappingCheckService>();
            services.AddScoped<MappingService>();
            services.AddScoped<MapShortCutService>();
            services.AddScoped<MyExportService>();
            services.AddScoped<PatientLevelReportService>();
            services.AddScoped<PrepareCrosswalkService>();
            services.AddScoped<ProgramOptionService>();
            services.AddScoped<ProviderLevelReportService>();
            services.AddScoped<QuickReportService>();
            services.AddScoped<ReportTemplateService>();
            services.AddScoped<SelectFileOptionsService>();
            services.AddScoped<SelectInputFileService>();
            services.AddScoped<SessionLogService>();
            services.AddScoped<SettingsService>();
            services.AddScoped<UpdateAppService>();
            services.AddScoped<UserLoginService>();
            services.AddScoped<TelemetryManagementService>();
            services.AddScoped<ReleaseNoteServices>();
            // As a singleton, one instance serves every request, so it cannot take the scoped
            // services above in its constructor without capturing one scope's instances.
            services.AddSingleton<IAHRQServiceProvider, QUALANIXServiceProvider>();



            #endregion

            #region Fix 500 error
            // Without this, synchronous reads or writes of request and response bodies throw
            // InvalidOperationException on Kestrel.
            services.Configure<KestrelServerOptions>(options =>
            {
                options.AllowSynchronousIO = true;
            });
            // The same setting for IIS in-process hosting, so behaviour matches whichever server
            // runs the app.
            services.Configure<IISServerOptions>(options =>
            {
                options.AllowSynchronousIO = true;
            });
            #endregion

            #endregion

            #region Dependencies Injection

            #region Logging configuration
            // Telemetry events are routed through a sub-logger whose filter decides what reaches
            // the sink, and no other sink is attached. No root minimum level is set, so Serilog's
            // default of Information drops Verbose and Debug events before the sub-logger's
            // Verbose threshold applies.
            var telemetryLogger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .WriteTo.Logger( l => {
                    // Sink<T> requires a parameterless constructor, so Serilog creates the sink
                    // itself rather than resolving it from this service collection.
                    l.WriteTo.Sink<TelemetrySinkHelper>();
                    //Only process logs with the telemetry property
                    l.Filter.ByIncludingOnly(e => e.Properties.ContainsKey("telemetry")); }, LogEventLevel.Verbose)
                .Destructure.ByTransforming<dynamic>(e => {
                    // The argument is dynamic, so the Dictionary constructor overload is chosen at
                    // runtime from the value's actual type, and the copy is what gets logged.
                    var dict = new Dictionary<string, object>(e);
                    return dict; })
                .CreateLogger();

            // Register the logger and configure the log level.
            Log.Logger = telemetryLogger;

            services.AddLogging(logger =>
            {
                // With no logger argument, Microsoft.Extensions.Logging output is forwarded to the
                // static Log.Logger assigned just above.
                logger.AddSerilog();
            });
            #endregion

            // Registers IHttpClientFactory and IHttpContextAccessor so services can request them
            // by injection.
            services.AddHttpClient();
            services.AddHttpContextAccessor();

            //Telemetry transmission service
            services.AddHostedService<TelemetryTransmissionService>();
            // Hosted services start with the host and run alongside request handling.
            services.AddHostedService<TelemetryCleaningService>();

            #endregion
        }
    }
}
