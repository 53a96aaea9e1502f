/*
 * Stand-in for Volo.Abp.Localization's JSON virtual-file localization, which is not served:
 * a resource's texts are read from the JSON file embedded in the resource type's assembly
 * ({resource name without "Resource"}/en.json, {"culture": "en", "texts": {...}}).
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Localization
{
    [ExposeServices(typeof(IStringLocalizerFactory), typeof(JsonStringLocalizerFactory))]
    public class JsonStringLocalizerFactory : IStringLocalizerFactory, ISingletonDependency
    {
        private readonly ConcurrentDictionary<Type, JsonStringLocalizer> _localizers = new();

        public IStringLocalizer Create(Type resourceSource)
        {
            return _localizers.GetOrAdd(resourceSource, type => new JsonStringLocalizer(ReadTexts(type)));
        }

        public IStringLocalizer Create(string baseName, string location)
        {
            throw new NotSupportedException("Localizers are created from their resource type.");
        }

        private static Dictionary<string, string> ReadTexts(Type resourceType)
        {
            var folder = resourceType.Name.EndsWith("Resource")
                ? resourceType.Name[..^"Resource".Length]
                : resourceType.Name;
            var assembly = resourceType.Assembly;
            var name = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith($".{folder}.en.json", StringComparison.Ordinal));
            if (name == null)
            {
                return [];
            }

            using var stream = assembly.GetManifestResourceStream(name)!;
            using var document = JsonDocument.Parse(stream);
            // Only the en.json texts are loaded, whatever the current UI culture; ABP serves the
            // texts of the current culture.
            return document.RootElement.GetProperty("texts").EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.GetString() ?? string.Empty);
        }
    }

    public class JsonStringLocalizer(Dictionary<string, string> texts) : IStringLocalizer
    {
        public LocalizedString this[string name] =>
            texts.TryGetValue(name, out var value)
                ? new LocalizedString(name, value)
                : new LocalizedString(name, name, resourceNotFound: true);

        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var text = this[name];
                return new LocalizedString(name, string.Format(text.Value, arguments), text.ResourceNotFound);
            }
        }

        /// <summary>
        /// includeParentCultures is ignored here, where ABP adds the parent cultures' texts when it
        /// is true.
        /// </summary>
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        {
            return texts.Select(t => new LocalizedString(t.Key, t.Value));
        }
    }
}
