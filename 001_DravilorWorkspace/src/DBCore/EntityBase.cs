/*
 * Base types for stored entities and other JSON-serializable objects. Both serialize through the
 * runtime type, so properties of derived classes are included, and both use camelCase names,
 * case-insensitive reading and indented output. The two attributes steer DatabaseBase:
 * PropertyNotInDatabase leaves a property out of tables, reads and writes, and
 * PropertyIsPrimaryKey adds PRIMARY KEY to its column.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravilor.Workspace.DBCore
{
    public abstract class EntityBase
    {
        public string ToJsonString()
        {
            return JsonSerializer.Serialize(this, GetType(), JsonSerializerOptions);
        }

        public static T FromJsonString<T>(string json)
        {
            // The JSON text null still yields null, despite the non-nullable return type.
            return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions)!;
        }

        public static JsonSerializerOptions JsonSerializerOptions { get; private set; } = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        [PropertyIsPrimaryKey]
        public virtual string ID { get; set; } = IDGenerator.GenerateGUID();

        protected EntityBase() { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyNotInDatabaseAttribute : Attribute
    {
        public PropertyNotInDatabaseAttribute() : base() { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyIsPrimaryKeyAttribute : Attribute
    {
        public PropertyIsPrimaryKeyAttribute() : base() { }
    }

    public abstract class JsonSerializableObject
    {
        public string ToJsonString()
        {
            return JsonSerializer.Serialize(this, GetType(), JsonSerializerOptions);
        }

        public static T FromJsonString<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, JsonSerializerOptions)!;
        }

        public static JsonSerializerOptions JsonSerializerOptions { get; private set; } = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }
}
