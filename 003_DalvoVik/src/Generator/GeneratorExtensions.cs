/*
 * Registers one GeneratorCacheProvider as a singleton, built right away over
 * Global.GeneratorFolderPath. Plugin loading and watching therefore start at configuration time.
 */
using Microsoft.Extensions.DependencyInjection;


namespace DalvoVik.Generator
{
    public static class GeneratorExtensions
    {
        public static void ConfigureGenerators(this IServiceCollection services)
        {
            var pluginDirectory = Global.GeneratorFolderPath;
            var cacheProvider = new GeneratorCacheProvider(pluginDirectory);

            services.AddSingleton(cacheProvider);
        }
    }
}
