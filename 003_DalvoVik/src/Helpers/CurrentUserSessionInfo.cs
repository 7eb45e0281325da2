namespace DalvoVik.Helpers
{
    /// <summary>
    /// What HttpRequestHelper keeps per DalvoVik session id: who uses it, from where and when last.
    /// </summary>
    public class CurrentUserSessionInfo
    {
        public string UserName { get; set; }
        public string IPAddress { get; set; }
        public DateTime LastAccessed { get; set; }
    }
}
