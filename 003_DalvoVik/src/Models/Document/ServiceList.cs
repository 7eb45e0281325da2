namespace DalvoVik.Models.Document
{
    /// <summary>
    /// Items of the service documentation lists that DocumentationService answers.
    /// </summary>
    public class service_list
    {
        public class service_detail { }

        public class api_list { }

        public class api_details { }
    }

    public class get_services
    {
        public class _get_services { }
    }
}
