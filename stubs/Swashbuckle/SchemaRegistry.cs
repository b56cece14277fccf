// Stand-in for Swashbuckle.Core's SchemaRegistry (not served here): the Swagger 2.0 schema of a .NET type; classes
// are kept once in the document's definitions and referred to by "$ref".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Swashbuckle.Swagger
{
    public class SchemaRegistry
    {
        private static readonly Dictionary<Type, (string Type, string Format)> Primitives = new Dictionary<Type, (string, string)>
        {
            [typeof(string)] = ("string", null), [typeof(char)] = ("string", null), [typeof(Guid)] = ("string", "uuid"),
            [typeof(DateTime)] = ("string", "date-time"), [typeof(DateTimeOffset)] = ("string", "date-time"), [typeof(TimeSpan)] = ("string", null),
            [typeof(bool)] = ("boolean", null), [typeof(byte)] = ("integer", "int32"), [typeof(short)] = ("integer", "int32"),
            [typeof(int)] = ("integer", "int32"), [typeof(long)] = ("integer", "int64"), [typeof(float)] = ("number", "float"),
            [typeof(double)] = ("number", "double"), [typeof(decimal)] = ("number", "double"), [typeof(byte[])] = ("string", "byte")
        };

        public IDictionary<string, Schema> Definitions { get; } = new SortedDictionary<string, Schema>();

        public Schema GetOrRegister(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (Primitives.TryGetValue(type, out var primitive))
            {
                return new Schema { type = primitive.Type, format = primitive.Format };
            }

            // Enums get no list of their values in this stub, unlike Swashbuckle, which puts them
            // in the schema's enum.
            if (type.IsEnum)
            {
                return new Schema { type = "integer", format = "int32" };
            }

            if (type == typeof(object) || typeof(IDictionary).IsAssignableFrom(type))
            {
                return new Schema { type = "object" };
            }

            if (typeof(IEnumerable).IsAssignableFrom(type))
            {
                var item = type.IsArray ? type.GetElementType() : type.GetInterfaces().Concat(new[] { type })
                    .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
                return new Schema { type = "array", items = GetOrRegister(item ?? typeof(object)) };
            }

            var name = Name(type);
            // Two types with the same name share the first one's definition here, where
            // Swashbuckle throws on conflicting schema ids.
            if (!Definitions.ContainsKey(name))
            {
                var schema = new Schema { type = "object", properties = new SortedDictionary<string, Schema>() };
                Definitions[name] = schema;
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
                {
                    schema.properties[property.Name] = GetOrRegister(property.PropertyType);
                }
            }

            return new Schema { @ref = "#/definitions/" + name };
        }

        private static string Name(Type type) => type.IsGenericType
            ? type.Name.Substring(0, type.Name.IndexOf('`')) + "[" + string.Join(",", type.GetGenericArguments().Select(Name)) + "]"
            : type.Name;
    }
}
