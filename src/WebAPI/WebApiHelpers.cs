/*
 * Turns plain objects into request pieces by reflection: their readable public properties become
 * query-string pairs or UrlTemplate parameters, with each type's property list cached by its type
 * handle. Also supplies a PATCH HttpMethod and maps an HttpMethod onto the RequestMethods enum.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using CaldeDor.Cache;

namespace CaldeDor.Services.Clients.WebAPI
{
    public static class WebApiHelpers
    {
        private static readonly PropertyCache _entityProperties = new PropertyCache();

        /// <summary>
        /// Caches the type's readable public properties under its type handle, in a dictionary
        /// keyed by property name, and returns them as a fresh array.
        /// </summary>
        private static IEnumerable<System.Reflection.PropertyInfo> GetEntityProperties(Type entityType)
        {
            RuntimeTypeHandle key = entityType.TypeHandle;
            var properties = _entityProperties.GetOrAdd(key, (k) =>
                                     entityType
                                     .GetProperties()
                                     .Where(p => p.CanRead)
                                     .ToDictionary(p => p.Name));
            return properties.Values.ToArray();
        }

        /// <summary>
        /// Properties whose value is null are dropped. Collections of value types or strings are
        /// joined with the separator, so Ids = [1, 2] and Name = "a b" yield the pairs Ids=1%2C2
        /// and Name=a%20b, joined by &amp;.
        /// </summary>
        public static string ToQueryString(this object queryObject, string separator = ",")
        {
            Ensure.Argument.NotNull(queryObject, "queryObject");

            var values = GetEntityProperties(queryObject.GetType())
                         .Where(p => p.GetValue(queryObject, null) != null)
                         .ToDictionary(p => p.Name, p => p.GetValue(queryObject, null));

            // Strings are excluded because a string is itself an IEnumerable of characters.
            var arrayKeys = values.Where(x => !(x.Value is string) && x.Value is IEnumerable).Select(x => x.Key).ToList();

            foreach (var key in arrayKeys)
            {
                var type = values[key].GetType();

                // Generic collections use their first type argument and arrays use their element
                // type; other enumerables give null and are joined the same way as value types.
                var elementType = type.IsGenericType ?
                                      type.GetGenericArguments()[0] :
                                      type.GetElementType();

                // Collections of any other reference type are left as they are and later written
                // out through their own ToString.
                if (elementType == null || elementType.IsValueType || elementType == typeof(string))
                {
                    var arrayValue = values[key] as IEnumerable;
                    values[key] = string.Join(separator, arrayValue.Cast<object>());
                }
            }

            // DateTime values are written in the sortable yyyy-MM-ddTHH:mm:ss form with invariant
            // culture; every key and value is then escaped, so the colons in a date become %3A.
            return string.Join("&", values.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value is DateTime ? ((DateTime)x.Value).ToString("s", CultureInfo.InvariantCulture) : x.Value.ToString())));
        }

        /// <summary>
        /// Returns the same template so that calls can be chained.
        /// </summary>
        public static UrlTemplate AddParameter(this UrlTemplate template, string name, object value)
        {
            template.SetParameter(name, value);

            return template;
        }

        /// <summary>
        /// Sets one template parameter for each readable property, null values included; a null
        /// object leaves the template unchanged.
        /// </summary>
        public static UrlTemplate AddParameters(this UrlTemplate template, object parametersObject)
        {
            if (parametersObject != null)
            {
                var properties = GetEntityProperties(parametersObject.GetType());
                foreach (var property in properties)
                {
                    template.SetParameter(property.Name, property.GetValue(parametersObject, null));
                }
            }

            return template;
        }

        /// <summary>
        /// Each read creates a new HttpMethod for the PATCH verb.
        /// </summary>
        public static HttpMethod Patch
        {
            get { return new HttpMethod("PATCH"); }
        }

        public static RequestMethods RequestMethod(HttpMethod method)
        {
            RequestMethods requestMethod;
            
            // Matches the verb name without regard to case; any verb outside the enum, such as
            // HEAD, maps to POST.
            if (!Enum.TryParse<RequestMethods>(method.Method, true, out requestMethod))
                return RequestMethods.POST;

            return requestMethod;
        }
    }
}
