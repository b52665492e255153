// Stand-in for the maker's shared extension libraries (Autodesk.Extensions*), which no registry
// serves: the members that the cloud client and the adapter call.
using System.Reflection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Autodesk.Extensions
{
    /// <summary>An optional value.</summary>
    public readonly struct Maybe<T>
    {
        public Maybe(T? value)
        {
            Value = value;
            HasValue = value is not null;
        }

        public bool HasValue { get; }

        public T? Value { get; }
    }

    public static class MaybeExtensions
    {
        public static Maybe<T> ToMaybe<T>(this T? value) where T : class => new(value);
    }

    public static class Check
    {
        public static void IsNotNull(object? value, string name)
        {
            if (value is null)
                throw new ArgumentNullException(name);
        }
    }

    /// <summary>Names an enum member with an event id and name.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class EventIdAttribute : Attribute
    {
        public EventIdAttribute(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public int Id { get; }

        public string Name { get; }
    }

    public static class Enum<T> where T : struct, Enum
    {
        /// <summary>The name given by the member's attribute, or the member name when it has none.</summary>
        public static string ToString<TAttribute>(T value) where TAttribute : EventIdAttribute
            => Attribute<TAttribute>(value)?.Name ?? value.ToString();

        internal static TAttribute? Attribute<TAttribute>(T value) where TAttribute : Attribute
            => typeof(T).GetField(value.ToString())?.GetCustomAttribute<TAttribute>(true);
    }

    public static class EventIdEnum<T> where T : struct, Enum
    {
        public static int GetId(T value) => Enum<T>.Attribute<EventIdAttribute>(value)?.Id ?? Convert.ToInt32(value);

        public static string GetName(T value) => Enum<T>.ToString<EventIdAttribute>(value);
    }
}

namespace Autodesk.Extensions.Logging
{
    /// <summary>Where in the code a log entry comes from.</summary>
    public sealed record CallerLocation(string Member, string File, int Line);

    public static class LoggerScopeExtensions
    {
        /// <summary>A logger that writes each entry inside a scope naming the location, when one is given.</summary>
        public static ILogger WithScope(this ILogger logger, CallerLocation? location)
            => location is null ? logger : new LocationLogger(logger, location);

        private sealed class LocationLogger(ILogger inner, CallerLocation location) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => inner.BeginScope(state);

            public bool IsEnabled(LogLevel logLevel) => inner.IsEnabled(logLevel);

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                using (inner.BeginScope(location))
                    inner.Log(logLevel, eventId, state, exception, formatter);
            }
        }
    }
}

namespace Autodesk.Extensions.Json.Serialization
{
    public interface IJsonSerializationSettingsProvider
    {
        /// <summary>A new settings object each call, so callers may change it.</summary>
        JsonSerializerSettings CreateSerializerSettings();
    }

    /// <summary>camelCase property names; dictionary keys stay as given.</summary>
    public class JsonSerializationSettingsProvider : IJsonSerializationSettingsProvider
    {
        public JsonSerializerSettings CreateSerializerSettings() => new()
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            DateParseHandling = DateParseHandling.None
        };
    }
}

namespace Autodesk.Extensions.Json.Converters
{
    /// <summary>Reads and writes URNs held in <see cref="Uri"/> values as their text, unescaped.</summary>
    public class JsonUrnConverter : JsonConverter<Uri>
    {
        public override Uri? ReadJson(JsonReader reader, Type objectType, Uri? existingValue, bool hasExistingValue, JsonSerializer serializer)
            => reader.Value is string text ? new Uri(text, UriKind.RelativeOrAbsolute) : null;

        public override void WriteJson(JsonWriter writer, Uri? value, JsonSerializer serializer)
        {
            if (value is null)
                writer.WriteNull();
            else
                writer.WriteValue(value.OriginalString);
        }
    }
}
