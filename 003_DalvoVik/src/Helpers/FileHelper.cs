using Microsoft.AspNetCore.StaticFiles;

namespace DalvoVik.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// MIME type of a file extension or format name (".csv" or "csv"); unknown ones download
        /// as binary.
        /// </summary>
        public static string GetFormatToDownloadContentType(this string format) =>
            new FileExtensionContentTypeProvider().TryGetContentType("file." + format.TrimStart('.'), out var contentType) ? contentType : "application/octet-stream";
    }
}
