/*
 * Calls a method by reflection, taking its arguments by parameter name from a dictionary.
 * MapParameters fills an array in declaration order. A name with no value gets Type.Missing, which
 * lets Invoke use an optional parameter's default, or null in GET query mode. Outside query mode,
 * InvokeWithNamedParameters treats the first argument as JSON text and deserializes it into the
 * first parameter's type.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using Newtonsoft.Json;

namespace DalvoVik.Helpers
{
    public static class ReflectionExtensions
    {
        public static object InvokeWithNamedParameters(this MethodBase self, object obj, IDictionary<string, object> namedParameters, bool hasGetQueryScript = false)
        {
            var parameters = MapParameters(self, namedParameters, hasGetQueryScript);
            var paramInfos = self.GetParameters();
            // For example, the text {"Id":3} becomes an instance of the first parameter's type.
            // This step is skipped for parameterless methods and when the first argument is
            // missing.
            if (paramInfos.Length != 0 && !hasGetQueryScript && parameters[0] != Type.Missing)
            {
                var typeName = paramInfos[0].ParameterType.FullName;
                var parameterType = Type.GetType(typeName);
                var value = JsonConvert.DeserializeObject(parameters[0].ToString(), parameterType);
                parameters[0] = value;
            }
            return self.Invoke(obj, parameters);
        }

        public static object[] MapParameters(MethodBase method, IDictionary<string, object> namedParameters, bool hasGetQueryScript = false)
        {
            var paramInfos = method.GetParameters();

            var parameterList = method.GetParameters().Select(p => p.Name.ToLower()).ToList();
            var parameters = new object[parameterList.Count];

            foreach (var paramInfo in paramInfos)
            {
                var parameterName = paramInfo.Name;
                // Lowercased names map each parameter to its declaration position. The dictionary
                // itself is still queried with the exact-case name.
                var i = parameterList.IndexOf(parameterName.ToLower());
                switch (paramInfos[i].ParameterType.Name)
                {
                    case nameof(Int32):
                        // Int32 and Boolean values go through Convert, so "5" becomes 5 and "true"
                        // becomes true. Other types are passed through as they are.
                        parameters[i] = namedParameters.ContainsKey(parameterName) ? Convert.ToInt32(namedParameters[parameterName]) : hasGetQueryScript ? null : Type.Missing;
                        break;
                    case nameof(Boolean):
                        parameters[i] = namedParameters.ContainsKey(parameterName) ? Convert.ToBoolean(namedParameters[parameterName]) : hasGetQueryScript ? null : Type.Missing;
                        break;
                    default:
                        parameters[i] = namedParameters.ContainsKey(parameterName) ? (namedParameters[parameterName]) : hasGetQueryScript ? null : Type.Missing;
                        break;
                }
            }
            return parameters;
        }
    }
}
