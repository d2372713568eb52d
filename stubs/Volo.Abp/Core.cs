// Stand-in for ABP's core types: exceptions, attributes, string and queryable extensions.
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Dtos;

namespace Volo.Abp
{
    /// <summary>
    /// ABP's UserFriendlyException is a BusinessException that also takes a code, details, inner
    /// exception and log level; this one carries a message only.
    /// </summary>
    public class UserFriendlyException : Exception
    {
        public UserFriendlyException(string message) : base(message)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Interface)]
    public class RemoteServiceAttribute : Attribute
    {
        public bool IsEnabled { get; }

        public RemoteServiceAttribute(bool isEnabled = true)
        {
            IsEnabled = isEnabled;
        }
    }
}

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : Exception
    {
        public AbpAuthorizationException(string message = null) : base(message)
        {
        }
    }
}

namespace Volo.Abp.Localization
{
    /// <summary>The resource that services without their own LocalizationResource read their texts from.</summary>
    public class AbpLocalizationOptions
    {
        public Type DefaultResourceType { get; set; }
    }

    /// <summary>Reads the texts of a resource type from the JSON file embedded beside it ("{Type}.json").</summary>
    public class ResourceStringLocalizer : IStringLocalizer
    {
        private readonly Dictionary<string, string> _texts;

        public ResourceStringLocalizer(Type resourceType)
        {
            _texts = new Dictionary<string, string>();
            if (resourceType == null) return;
            var assembly = resourceType.Assembly;
            // Only the first embedded file whose name ends in the type's name and .json is read,
            // whatever the current culture; ABP picks the texts of the request's culture.
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(resourceType.Name + ".json"));
            if (name == null) return;
            using var stream = assembly.GetManifestResourceStream(name);
            using var doc = JsonDocument.Parse(stream);
            foreach (var p in doc.RootElement.GetProperty("texts").EnumerateObject())
                _texts[p.Name] = p.Value.GetString();
        }

        public LocalizedString this[string name] =>
            _texts.TryGetValue(name, out var v) ? new LocalizedString(name, v) : new LocalizedString(name, name, true);

        public LocalizedString this[string name, params object[] arguments] =>
            new LocalizedString(name, string.Format(this[name].Value, arguments));

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) =>
            _texts.Select(t => new LocalizedString(t.Key, t.Value));
    }
}

namespace System
{
    public static class AbpStringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);

        public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);

        /// <summary>Lower-cases the first character only.</summary>
        public static string ToCamelCase(this string str, bool useCurrentCulture = false, bool handleAbbreviations = false)
        {
            if (string.IsNullOrWhiteSpace(str)) return str;
            if (str.Length == 1) return str.ToLowerInvariant();
            return char.ToLowerInvariant(str[0]) + str.Substring(1);
        }

        public static string ToKebabCase(this string str)
        {
            if (string.IsNullOrEmpty(str)) return str;
            var sb = new StringBuilder();
            for (var i = 0; i < str.Length; i++)
            {
                var c = str[i];
                if (char.IsUpper(c))
                {
                    if (i > 0 && (char.IsLower(str[i - 1]) || char.IsDigit(str[i - 1]) ||
                                  (i + 1 < str.Length && char.IsLower(str[i + 1]) && char.IsUpper(str[i - 1]))))
                        sb.Append('-');
                    sb.Append(char.ToLowerInvariant(c));
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}

namespace System.Linq
{
    public static class AbpQueryableExtensions
    {
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate)
            => condition ? query.Where(predicate) : query;

        public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate)
            => condition ? source.Where(predicate) : source;

        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, int skipCount, int maxResultCount)
            => query.Skip(skipCount).Take(maxResultCount);

        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, IPagedResultRequest pagedResultRequest)
            => query.PageBy(pagedResultRequest.SkipCount, pagedResultRequest.MaxResultCount);
    }
}
