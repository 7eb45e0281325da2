using DalvoVik.Database.Models;

namespace DalvoVik.Database
{
    public static partial class QIContextExtension
    {
        /// <summary>
        /// Seeds the county lookup with the made-up sample counties that the shipped resources
        /// (uspstco.json) and the plug-ins' lookupcounty.json use.
        /// </summary>
        private static void SeedLookupCounties(QIContext context)
        {
            context.AddRange(
                new LookupCounty { FipsStCo = 91001, ModifiedFips = 91001, FipsState = 91, StateDesc = "XA", StateLongDesc = "Sample State A", CountyDesc = "Alder County" },
                new LookupCounty { FipsStCo = 91003, ModifiedFips = 91003, FipsState = 91, StateDesc = "XA", StateLongDesc = "Sample State A", CountyDesc = "Birch County" },
                new LookupCounty { FipsStCo = 92001, ModifiedFips = 92001, FipsState = 92, StateDesc = "XB", StateLongDesc = "Sample State B", CountyDesc = "Cedar County" });
            context.SaveChanges();
        }
    }
}
