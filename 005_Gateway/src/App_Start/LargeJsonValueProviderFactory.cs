/*
 * GetValueProvider reads and deserializes the request body once per call. AddToBackingStore then
 * walks the resulting object tree recursively and writes one dictionary entry per leaf. Model
 * binding looks names up in that dictionary through a DictionaryValueProvider.
 */
namespace Gateway.App_Start
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Web.Mvc;
    using System.Web.Script.Serialization;

    /// <summary>
    /// MVC's JSON value provider without the serializer's default size limit: binds JSON request bodies of any
    /// length, with the same names (prefix.property, prefix[index]) as the built-in factory.
    /// </summary>
    public sealed class LargeJsonValueProviderFactory : ValueProviderFactory
    {
        public override IValueProvider GetValueProvider(ControllerContext controllerContext)
        {
            var request = controllerContext.HttpContext.Request;
            // Returning null tells MVC that this factory has nothing for the request, so non-JSON
            // posts fall through to other providers.
            if (request.ContentType == null || !request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string body;
            // Disposing the reader also disposes the request's input stream.
            using (var reader = new StreamReader(request.InputStream))
            {
                body = reader.ReadToEnd();
            }

            if (string.IsNullOrEmpty(body))
            {
                return null;
            }

            // int.MaxValue removes the length cap. Nesting depth is still bounded by the
            // serializer's RecursionLimit.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // Keys are case-insensitive, so "User.Name" and "user.name" share one entry and the
            // later one wins.
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            AddToBackingStore(values, string.Empty, serializer.DeserializeObject(body));
            return new DictionaryValueProvider<object>(values, CultureInfo.CurrentCulture);
        }

        private static void AddToBackingStore(Dictionary<string, object> values, string prefix, object value)
        {
            if (value is IDictionary<string, object> dictionary)
            {
                foreach (var entry in dictionary)
                {
                    AddToBackingStore(values, string.IsNullOrEmpty(prefix) ? entry.Key : prefix + "." + entry.Key, entry.Value);
                }

                return;
            }

            if (value is IList list)
            {
                for (var i = 0; i < list.Count; i++)
                {
                    AddToBackingStore(values, prefix + "[" + i.ToString(CultureInfo.InvariantCulture) + "]", list[i]);
                }

                return;
            }

            // Example: {"a":{"b":[1,2]}} yields a.b[0]=1 and a.b[1]=2. An empty object or array
            // adds nothing, and a JSON null is stored as a null value.
            values[prefix] = value;
        }
    }
}
