/*
 * Parses text into a JSON object without throwing: null or empty input, malformed JSON, or a root
 * that is not an object (for example an array, which fails the cast) all give false and a null
 * result.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Nodes;

namespace DalvoVik.Helpers
{
    public static class JSONObjectHelper
    {
        public static bool TryJSONParse(this string jsonStr, out JsonObject jsonObject)
        {
            if (string.IsNullOrEmpty(jsonStr))
            {
                jsonObject = default;
                return false;
            }

            try
            {
                jsonObject = (JsonObject)JsonNode.Parse(jsonStr);
                return true;
            }
            catch (Exception)
            {
                jsonObject = default;
                return false;
            }
        }
    }
}
