using Microsoft.Extensions.Configuration;
using System;
using System.Linq;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Text;
using System.Data;
using System.Data.SQLite;
using Hardware.Info;
using DalvoVik.Database;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Business.Helper
{
	///  <summary>
	///  Helper methods for extracting an uploaded file from a multipart request body.
	///  </summary>
	public class Helper
    { 
        #region Private_Members
        private readonly IConfiguration _configuration;
        #endregion
        #region Constructor
        public Helper(IConfiguration configuration)
        {
            _configuration = configuration;
        }
        #endregion
        #region ExtractExcelPartition_MainMethods

        /// <summary>
        /// Function that returns the boundry from the Content Type.
        /// </summary>
        /// <param name="ctype"></param>
        /// <returns></returns>
        public static string GetBoundary(string ctype)
        {
            // Takes the text after the first '=' of the second ';'-separated part and prefixes
            // "--"; for "multipart/form-data; boundary=abc" this gives "--abc". Throws if the
            // content type has no ';' or '='.
            return "--" + ctype.Split(';')[1].Split('=')[1];
        }

        /// <summary>
        /// Writes the file part found between the boundaries of the input stream
        /// to the working file and returns the path of that file.
        /// </summary>
        /// <param name="enc"></param>
        /// <param name="boundary"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string SaveFile(Encoding enc, string boundary, Stream input)
        {
            byte[] boundaryBytes = enc.GetBytes(boundary);
            int boundaryLen = boundaryBytes.Length;
            // Every call writes to the same fixed path, replacing whatever an earlier upload left
            // there.
            string fileName = "[workingdir]working.csv";

            using (FileStream output = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[1024];
                int len = input.Read(buffer, 0, 1024);
                int startPos = -1;

                // Find the start boundary
                while (true)
                {
                    if (len == 0)
                        throw new Exception("Start Boundaray Not Found");

                    startPos = IndexOf(buffer, len, boundaryBytes);
                    if (startPos >= 0)
                        break;

                    // Keeps the last boundaryLen bytes at the front of the buffer so a boundary
                    // split across two reads can still be matched.
                    Array.Copy(buffer, len - boundaryLen, buffer, 0, boundaryLen);
                    // The returned count excludes the carried-over bytes, so len undercounts the
                    // buffer here, unlike the copy loop further on.
                    len = input.Read(buffer, boundaryLen, 1024 - boundaryLen);
                }

                // Skip the boundary line and the part headers
                for (int i = 0; i < 4; i++)
                {
                    while (true)
                    {
                        if (len == 0)
                            throw new Exception("Preamble not Found.");

                        // The newline byte is looked up only within the first len bytes.
                        startPos = Array.IndexOf(buffer, enc.GetBytes("\n")[0], startPos, len - startPos);
                        if (startPos >= 0)
                        {
                            startPos++;
                            break;
                        }
                        // Reads a fresh buffer without carrying anything over, and the search
                        // restarts at the beginning of the new data.
                        len = input.Read(buffer, 0, 1024);
                        startPos = 0;
                    }
                }

                // Shifts the content to the front of the buffer so offset 0 is the first content
                // byte.
                Array.Copy(buffer, startPos, buffer, 0, len - startPos);
                len -= startPos;

                // Copy the content up to the end boundary
                while (true)
                {
                    int endPos = IndexOf(buffer, len, boundaryBytes);
                    if (endPos >= 0)
                    {
                        if (endPos > 0)
                            output.Write(buffer, 0, endPos - 2);
                        break;
                    }

                    if (len <= boundaryLen)
                        throw new Exception("End Boundaray Not Found");

                    // Holds back the last boundaryLen bytes, since they may be the start of the
                    // end boundary.
                    output.Write(buffer, 0, len - boundaryLen);
                    Array.Copy(buffer, len - boundaryLen, buffer, 0, boundaryLen);
                    // Unlike the start search, this count includes the carried-over bytes, so len
                    // is the full number of valid bytes.
                    len = input.Read(buffer, boundaryLen, 1024 - boundaryLen) + boundaryLen;
                }
            }
            return fileName;
        }

        /// <summary>
        /// Function to search the given bytes array for the ending boundary.
        /// 
        /// "len" is the number of valid bytes in the "buffer".
        /// 
        /// "boundaryBytes" is the boundary for which we need to find the index.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="len"></param>
        /// <param name="boundaryBytes"></param>
        /// <returns></returns>
        static int IndexOf(byte[] buffer, int len, byte[] boundaryBytes)
        {
            // Returns -1 when len is shorter than the boundary; bytes beyond len are never
            // compared.
            for (int i = 0; i <= len - boundaryBytes.Length; i++)
            {

                bool match = true;
                for (int j = 0; j < boundaryBytes.Length && match; j++)
                {
                    match = buffer[i + j] == boundaryBytes[j];
                }
                if (match)
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion

    }
}
