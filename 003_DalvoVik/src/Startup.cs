/*
 * Startup prepares the per-user data folder before anything else: it moves aside a folder left by
 * an older app version, creates the working subfolders, unpacks default generators and removes
 * unrecognized ones. It then registers generators and application services, CORS, controllers
 * guarded by a global authenticated-user policy, the SPA static files and JWT bearer
 * authentication. Last, it migrates and seeds two Entity Framework databases. Configure builds the
 * request pipeline and, only in GUI mode, opens the default browser on the app URL after a short
 * delay. Folder paths come from static members of Global, and the mode and URLs come from Program.
 */
using DalvoVik.Database;
using DalvoVik.Generator;
using DalvoVik.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json.Serialization;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace DalvoVik
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // This runs first so the data folder and its paths exist before UpdateDatabase opens
            // or creates database files in them.
            HandleDataFolders();

            services.ConfigureGenerators();
            
            services.ConfigureServices();

            services.AddCors(options =>
            {
                // The named policy allows any origin, only the POST and GET methods, and only the
                // Content-Type request header.
                options.AddPolicy("Policy1",
                    builder =>
                    {
                        builder.AllowAnyOrigin()
                        .WithMethods("POST", "GET")
                        .WithHeaders(HeaderNames.ContentType);
                    });
            });

            services
                .AddControllers(options =>
                {
                    // Action methods whose names end in "Async" are routed without that suffix.
                    options.SuppressAsyncSuffixInActionNames = true;
                    // Added as a global filter, so every controller action requires an
                    // authenticated user unless it is marked to allow anonymous access.
                    var policy = new AuthorizationPolicyBuilder()
                        .RequireAuthenticatedUser()
                        .Build();
                    options.Filters.Add(new Microsoft.AspNetCore.Mvc.Authorization.AuthorizeFilter(policy));
                })
                .AddNewtonsoftJson(options => options.SerializerSettings.ContractResolver = new DefaultContractResolver());
            services.AddRazorPages();

            services.AddSpaStaticFiles(configuration =>
            {
                // The built React output in this folder is what UseSpaStaticFiles and UseSpa
                // serve.
                configuration.RootPath = "UI/react-ui/build";
            });

            services.AddAuthorization(options =>
            {
            });

            // The ASCII bytes of JWTSettings:Secret become the HMAC signing key. If the setting is
            // missing, GetBytes receives null and throws, and startup stops.
            var key = Encoding.ASCII.GetBytes(Configuration.GetSection("JWTSettings")["Secret"]);

            services.AddAuthentication(x =>
            {
                x.DefaultAuthenticateScheme = "Bearer";
                x.DefaultChallengeScheme = "Bearer";
            })

            .AddJwtBearer(x =>
            {
                // Tokens are accepted over plain HTTP, and SaveToken keeps the raw token in the
                // authentication properties after validation.
                x.RequireHttpsMetadata = false;
                x.SaveToken = true;
                // Only the signing key and the token lifetime (checked by default) are validated;
                // the issuer and audience are not checked.
                x.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(key),
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    ClockSkew = TimeSpan.Zero // remove delay of token when expire
                };
            });

            // UpdateDatabase runs after all registrations, because it builds a provider from this
            // collection to resolve QIContext.
            UpdateDatabase(services);
        }

        /// <summary>
        /// Middleware order matters here. Static files are served before authentication, so they
        /// need no token. Authentication and authorization sit between UseRouting and UseEndpoints
        /// so that endpoint authorization metadata is applied. UseSpa comes last as the fallback
        /// for requests that nothing earlier handled.
        /// </summary>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }
            else
            {
                app.UseExceptionHandler("/Error");
                app.UseHsts();
            }
            // The named policy is applied to every request at this point, not per endpoint.
            app.UseCors("Policy1");

            app.UseStaticFiles();
            app.UseSpaStaticFiles();

            // Each request passes through HttpRequestHelper before Swagger, routing and
            // authentication see it, then continues down the pipeline.
            app.Use((context, next) =>
            {
               HttpRequestHelper.ProcessRequestForAutomation(context);

                return next.Invoke();
            });

            app.UseSwagger();
            app.UseSwaggerUI(c =>
            {
                c.SwaggerEndpoint("/swagger/v1/swagger.json", "DalvoVik API V1");
                // The Swagger UI is served under /apidoc rather than the default /swagger.
                c.RoutePrefix = "apidoc";
                c.InjectStylesheet("/swagger-ui/custom.css", "screen");
            });

            app.UseRouting();

            app.UseAuthentication();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                // A request path such as /Reports/List/5 maps to the List action of
                // ReportsController with id 5; without an action segment, Index is used.
                endpoints.MapControllerRoute(
                    name: "default",
                    pattern: "{controller}/{action=Index}/{id?}");
                endpoints.MapRazorPages();
            });

            // Requests that no earlier middleware or endpoint handled are answered with the SPA's
            // index page from the build folder.
            app.UseSpa(spa =>
            {
                spa.Options.SourcePath = "UI/react-ui";

                if (env.IsDevelopment())
                {
                }
            });

            if (Program.Mode == "gui")
            {
                try
                {
                    // The timer fires once after two seconds; a period of -1 ms turns off
                    // repeating.
                    var state = new Timer(LoadBackgroundBrowser, null, TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(-1));
                }
                catch
                {
                    Console.WriteLine("Error loading url");
                }
            }
        }

        private static void LoadBackgroundBrowser(object a)
        {
            string url = (Program.DalvoVikUrls[0].Replace("*", "localhost", StringComparison.InvariantCultureIgnoreCase)) + "?v=2024.0.0";
            Console.WriteLine("Loading " + url);

            // UseShellExecute is needed on .NET Core to open a URL in the default browser. This
            // runs on the timer's thread, so a machine without a browser is caught here.
            try
            {
                Process.Start(new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                Console.WriteLine("Error loading url");
            }
        }

        private static void HandleDataFolders()
        {
            // The old-version check runs before any folder is created, so a fresh install is not
            // mistaken for an old one.
            if (DoesDataFolderNeedsDeletion())
            {
                BackupDataFolderAndClean(Global.UserAppDataFolderPath);
            }

            CreateFolderIfNotExists(Global.UserAppDataFolderPath);
            // The version marker is written after the data folder exists. After a backup the
            // folder is new, so a fresh marker is written.
            CreateAppInfoFile(Global.AppInfoFilePath);

            CreateFolderIfNotExists(Global.CurrentBasedUploadFilePath);
            CreateFolderIfNotExists(Global.DefaultDownloadFolderPath);
            CreateFolderIfNotExists(Global.GeneratorFolderPath);
            CreateFolderIfNotExists(Global.SessionLogsFolderPath);
            CreateFolderIfNotExists(Global.AdvancedSessionLogsFolderPath);
            CreateFolderIfNotExists(Global.ReportTemplateBaseFolderPath);
            CreateFolderIfNotExists(Global.AutoScriptBaseFolderPath);
            CreateFolderIfNotExists(Global.DiagonsticDataFolderPath);
            CreateFolderIfNotExists(Global.RecordLogsFolderPath);

            CopyDefaultGeneratorIfNotExists();
            DeleteUnknownGenerators();
            // The database files themselves are created by the migrations in UpdateDatabase; this
            // step only reports what it finds.
            CreateDbIfNotExists(Global.DatabaseFilePath);
        }

        private static bool DoesDataFolderNeedsDeletion()
        {
            var deleteFolder = false;
            // A folder counts as an existing install only when both the data folder and the
            // database file are present. Without them nothing is deleted.
            bool dataFolderExists = Directory.Exists(Global.UserAppDataFolderPath) && File.Exists(Global.DatabaseFilePath);

            if (dataFolderExists)
            {
                if (!File.Exists(Global.AppInfoFilePath))
                {
                    // Just for safety only if the new app info file is missing but DB exists delete the old folder.
                    deleteFolder = true;
                }
                else
                {
                    var appVersion = File.ReadAllText(Global.AppInfoFilePath);

                    // The comparison is exact, with no trimming, so contents such as "2.0.0\n"
                    // also trigger the backup.
                    if (appVersion != "2.0.0")
                    {
                        deleteFolder = true;
                    }
                }
            }

            if (deleteFolder)
            {
                Console.WriteLine(Global.AppInfoFilePath + " not found. Older version app folder detected at " + Global.UserAppDataFolderPath + ".");
            }

            return deleteFolder;
        }

        private static void BackupDataFolderAndClean(string folderPath)
        {
            try
            {
                // The trailing slash is trimmed so that ".old" is appended to the folder name
                // itself. The suffix is repeated until the name is unused, for example ".../App"
                // becomes ".../App.old", or ".../App.old.old" if that already exists.
                string path = folderPath.TrimEnd('/');
                var newPath = path;
                do
                {
                    newPath += ".old";
                }
                while (Directory.Exists(newPath));

                Console.WriteLine("Moving older version app folder to: " + newPath + ".");
                Directory.Move(folderPath, newPath);
            }
            catch
            {
                // On failure the old folder stays in place, and the steps that follow reuse it as
                // it is.
                Console.WriteLine("Error moving old data folder. The app may not function properly. Please delete " + folderPath + ".");
            }
        }

        /// <summary>
        /// This method is not in used but kept here for reference.
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        private static void BackupDataFolderAndCleanZipVersion(string folderPath)
        {
            try
            {
                var dir = new DirectoryInfo(folderPath);
                var dirName = dir.Name;
                string newPath = dirName;
                do
                {
                    newPath += ".old";
                }
                while (System.IO.File.Exists(newPath + ".zip"));

                var backupFileName = System.IO.Path.Combine(Directory.GetParent(dir.FullName).FullName, newPath + ".zip");
                // The folder is deleted only after the zip has been created, because any exception
                // jumps straight to the catch.
                System.IO.Compression.ZipFile.CreateFromDirectory(folderPath, backupFileName);
                dir.Delete(true);
            }
            catch
            {
                Console.WriteLine("Error moving old data folder. The app may not function properly. Please delete " + folderPath + ".");
            }
        }

        private static void CreateAppInfoFile(string filePath)
        {
            // An existing marker is never rewritten, so its content is whatever an earlier run
            // stored there.
            if (File.Exists(filePath))
            {
                Console.WriteLine("File found: " + filePath + ".");
                return;
            }

            try
            {
                File.WriteAllText(filePath, "2.0.0");
            }
            catch
            {
                Console.WriteLine("Error creating file: " + filePath + ".");
            }
        }

        private static void CreateFolderIfNotExists(string folderPath)
        {
            if (Directory.Exists(folderPath))
            {
                Console.WriteLine("Folder found: " + folderPath + ".");
                return;
            }

            try
            {
                // CreateDirectory also creates any missing parent folders. A failure is printed
                // and startup continues without the folder.
                Directory.CreateDirectory(folderPath);
                Console.WriteLine("Folder created: " + folderPath + ".");
            }
            catch (Exception e)
            {
                Console.WriteLine("Error creating folder: " + folderPath + ".", e);
            }
        }

        private static void CopyDefaultGeneratorIfNotExists()
        {
            try
            {
                var existingGeneratorFiles = new DirectoryInfo(Global.GeneratorFolderPath).GetDirectories();

                // Default generators are unpacked only when the generator folder has no subfolders
                // at all; one existing generator skips the whole step.
                if (existingGeneratorFiles.Length > 0) return;

                string sourceGeneratorFolderPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "DefaultUserData", "Generators");

                if (!Directory.Exists(sourceGeneratorFolderPath)) return;

                // Every zip shipped next to the assembly is extracted, in descending name order
                // and with overwrite on. Where two zips contain the same file, the zip whose name
                // sorts lower is extracted later and its copy is the one kept.
                var latestVersion = new DirectoryInfo(sourceGeneratorFolderPath).GetFiles("*.zip").OrderByDescending(x => x.Name).ToArray();

                if (latestVersion.Length == 0) return;

                foreach (var item in latestVersion)
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(item.FullName, Global.GeneratorFolderPath, true);
                    Console.WriteLine("Unzipped default generator: " + item.Name);
                }
            }
            catch
            {
                //Ignore
                Console.WriteLine("Error unzipping default generator.");
            }
        }

        private static void DeleteUnknownGenerators()
        {
            try
            {
                var generatorFolders = new DirectoryInfo(Global.GeneratorFolderPath).GetDirectories();

                foreach (var item in generatorFolders)
                {
                    // Subfolders are kept only when their names start, in any case, with INPATIENT
                    // or EMERGENCY. For example, "Inpatient_v1" stays and "Custom" is deleted with
                    // all its contents. Errors are ignored.
                    if (!item.Name.ToUpperInvariant().StartsWith("INPATIENT") && !item.Name.ToUpperInvariant().StartsWith("EMERGENCY"))
                    {
                        Console.WriteLine("Deleting unknown generator: " + item.Name);
                        item.Delete(true);
                    }
                }
            }
            catch { }
        }

        private static void CreateDbIfNotExists(string dbFilePath)
        {
            if (File.Exists(dbFilePath))
            {
                Console.WriteLine("Database found: " + dbFilePath);
                return;
            }

            Console.WriteLine("Database not found: " + dbFilePath);
        }

        private static void UpdateDatabase(IServiceCollection serviceCollection)
        {
            // A separate provider is built from the registrations made so far, only to obtain
            // QIContext for migration. The using block disposes the context.
            var provider = serviceCollection.BuildServiceProvider();
            using (var context = provider.GetRequiredService<QIContext>())
            {
                // Pending migrations are applied and the seed data is ensured before stored
                // input-file paths are moved, so the InputFiles table exists when MoveInputFiles
                // reads it.
                context.Database.Migrate();
                context.EnsurePrimaryDatabaseSeeded();

                MoveInputFiles(context);
            }

            // The file-based database is created from scratch only when its file is missing. It is
            // then migrated and seeded through a context built directly from its connection
            // string, not through the DI container.
            if (!File.Exists(Global.DatabaseFileUploadedBasedPath)) new FileQIContextDatabaseCreator().Create(Global.DatabaseFileUploadedBasedPath);
            var options = new DbContextOptionsBuilder<FileQIContext>().UseSqlite(Global.ConnectionStringFileBased).Options;
            using (var context = new FileQIContext(options))
            {
                context.Database.Migrate();
                context.EnsureFileDatabaseSeeded();
            }
        }

        private static void MoveInputFiles(QIContext context)
        {
            var update = false;
            foreach (var item in context.InputFiles)
            {
                // Entries whose path already contains "uploadfiles", in any case, are treated as
                // moved and skipped. Entries whose directory no longer exists keep their path
                // unchanged.
                if (item.Path.ToLower().IndexOf("uploadfiles") < 0)
                {
                    bool deleteDirectory = false;

                    var fromLoc = item.Path;

                    if (Directory.Exists(fromLoc))
                    {
                        // Takes the text after the last backslash or forward slash.
                        var name = item.Path.Substring(item.Path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
                        var toLoc = Path.Combine(Global.CurrentBasedUploadFilePath, name);
                        if (!string.IsNullOrEmpty(name))
                        {
                            if (!Directory.Exists(toLoc))
                            {
                                Directory.CreateDirectory(toLoc);
                            }

                            //Now Create all of the directories
                            foreach (string directories in Directory.GetDirectories(fromLoc, "*", SearchOption.AllDirectories))
                            {
                                // String.Replace swaps every occurrence of the source path, which
                                // maps each subfolder to the same relative place under the target.
                                string s = directories.Replace(fromLoc, toLoc);
                                if (!Directory.Exists(s))
                                {
                                    Directory.CreateDirectory(s);
                                }
                            }

                            //Copy all the files & Replaces any files with the same name
                            foreach (string newPath in Directory.GetFiles(fromLoc, "*.*", SearchOption.AllDirectories))
                            {
                                File.Copy(newPath, newPath.Replace(fromLoc, toLoc), true);
                            }

                            deleteDirectory = true;
                        }

                        update = true;
                        item.Path = toLoc;
                    }

                    if (deleteDirectory)
                    {
                        // The source is removed only after every copy has succeeded; an exception
                        // from any copy or delete propagates out of UpdateDatabase and stops
                        // startup.
                        Directory.Delete(fromLoc, true);
                    }
                }
            }

            if (update)
            {
                // All path changes are saved together in one SaveChanges call after the loop.
                context.SaveChanges();
            }
        }
    }
}
