// Stand-in of the remote content service: the stored data (seeded from seed.json), tokens, jobs and the $filter parser.
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

/// <summary>
/// Holds the data as plain lists deserialized from seed.json, while JsonIgnore keeps tokens,
/// exports and jobs out of that JSON. Lookups match ids case-insensitively through Same. Put
/// replaces a value by removing every match before appending it. Copy makes deep copies through a
/// JSON round trip, so snapshots share no objects with the live lists. ItemsOf narrows an
/// instance's items with the predicate that Filter compiles from its query.
/// </summary>
public enum VisualizerType
{
    Basic,
    List,
    ListAndDetailsPage,
    Detail,
    ContentReferenced
}

public class ContentType
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool IsSystem { get; set; }
}

public class ContentItem
{
    public string Id { get; set; }
    public string ContentTypeId { get; set; }
    public string Name { get; set; }
    public string Slug { get; set; }
    public List<string> OldSlugs { get; set; } = new();
    public List<string> Tags { get; set; } = new();
    public Dictionary<string, string> Fields { get; set; } = new();
    public DateTime UpdateDate { get; set; }

    public string Field(string name)
    {
        return Fields.FirstOrDefault(f => string.Equals(f.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }
}

public class VisualizerDef
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool IsSystem { get; set; }
    public string ContentTypeId { get; set; }
    public string Header { get; set; }
    public string Template { get; set; }
}

public class VisualizerInstance
{
    public string Id { get; set; }
    public VisualizerType Type { get; set; }
    public string VisualizerId { get; set; }
    public string DetailsVisualizerId { get; set; }
    public List<string> ContentItemIds { get; set; } = new();
    public string ContentItemQuery { get; set; }
    public List<string> ReferencedContentItemIds { get; set; } = new();
    public bool DynamicFilteringEnabled { get; set; }
    public bool PagingEnabled { get; set; }
    public int PageSize { get; set; }
}

public class TokenRequest
{
    public int PortalId { get; set; }
    public int UserId { get; set; }
    public string[] Roles { get; set; }
}

public class ExportRequest
{
    public string VisualizerInstanceId { get; set; }
    public string Type { get; set; }
}

public class ImportRequest
{
    public string ExportToken { get; set; }
    public bool OverwriteCollisions { get; set; }
}

public class Snapshot
{
    public VisualizerInstance Instance { get; set; }
    public List<VisualizerDef> Visualizers { get; set; } = new();
    public List<ContentType> ContentTypes { get; set; } = new();
    public List<ContentItem> Items { get; set; } = new();
}

public class Job
{
    public bool IsCompleted { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
}

public class Store
{
    public List<ContentType> ContentTypes { get; set; } = new();
    public List<ContentItem> ContentItems { get; set; } = new();
    public List<VisualizerDef> Visualizers { get; set; } = new();
    public List<VisualizerInstance> VisualizerInstances { get; set; } = new();

    [JsonIgnore] public Dictionary<string, TokenRequest> Tokens { get; } = new();
    [JsonIgnore] public Dictionary<string, Snapshot> Exports { get; } = new();
    [JsonIgnore] public Dictionary<string, Job> ExportJobs { get; } = new();
    [JsonIgnore] public Dictionary<string, Job> ImportJobs { get; } = new();

    public static Store Load(string path)
    {
        return JsonSerializer.Deserialize<Store>(File.ReadAllText(path), new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, Converters = { new JsonStringEnumConverter() } });
    }

    public static T Copy<T>(T value)
    {
        return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value));
    }

    public static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    public ContentType ContentType(string id) => ContentTypes.FirstOrDefault(c => Same(c.Id, id));
    public ContentItem Item(string id) => ContentItems.FirstOrDefault(c => Same(c.Id, id));
    public VisualizerDef Visualizer(string id) => Visualizers.FirstOrDefault(c => Same(c.Id, id));
    public VisualizerInstance Instance(string id) => VisualizerInstances.FirstOrDefault(c => Same(c.Id, id));

    public static void Put<T>(List<T> list, T value, Func<T, bool> same)
    {
        list.RemoveAll(x => same(x));
        list.Add(value);
    }

    /// <summary>
    /// The items an instance shows: its explicit ids in their order, else every item of its visualizer's
    /// content type, newest first; then narrowed by its ContentItemQuery. Throws FormatException on a bad query.
    /// </summary>
    public List<ContentItem> ItemsOf(VisualizerInstance instance)
    {
        IEnumerable<ContentItem> items;
        if (instance.ContentItemIds != null && instance.ContentItemIds.Count > 0)
        {
            items = instance.ContentItemIds.Select(Item).Where(i => i != null);
        }
        else
        {
            var contentTypeId = Visualizer(instance.VisualizerId)?.ContentTypeId;
            items = ContentItems.Where(i => Same(i.ContentTypeId, contentTypeId))
                .OrderByDescending(i => i.UpdateDate).ThenBy(i => i.Name);
        }

        return items.Where(Filter(instance.ContentItemQuery)).ToList();
    }

    private static readonly Regex Clause = new(@"^\s*(?<f>[\w./]+)\s+(?<op>eq|ne)\s+'(?<v>(?:[^']|'')*)'\s*", RegexOptions.IgnoreCase);
    private static readonly Regex And = new(@"^and\s+", RegexOptions.IgnoreCase);

    /// <summary>
    /// OData subset: "Field eq 'value'" (or ne) clauses joined by "and"; a doubled quote stands for one quote.
    /// Field is Name, Slug, Id, Tags or a field name (optionally "Fields/X"). Null or empty matches everything.
    /// </summary>
    public static Func<ContentItem, bool> Filter(string filter)
    {
        var clauses = new List<Func<ContentItem, bool>>();
        var rest = filter?.Trim() ?? "";
        while (rest.Length > 0)
        {
            var m = Clause.Match(rest);
            if (!m.Success)
            {
                throw new FormatException($"Unsupported filter near: {rest}");
            }

            var field = Regex.Replace(m.Groups["f"].Value, @"^Fields?[/.]", "", RegexOptions.IgnoreCase);
            var value = m.Groups["v"].Value.Replace("''", "'");
            var negate = Same(m.Groups["op"].Value, "ne");
            clauses.Add(i => Matches(i, field, value) != negate);

            rest = rest.Substring(m.Length);
            if (rest.Length > 0)
            {
                var and = And.Match(rest);
                if (!and.Success)
                {
                    throw new FormatException($"Unsupported filter near: {rest}");
                }
                rest = rest.Substring(and.Length);
            }
        }

        return i => clauses.All(c => c(i));
    }

    private static bool Matches(ContentItem item, string field, string value)
    {
        switch (field.ToLowerInvariant())
        {
            case "name": return Same(item.Name, value);
            case "slug": return Same(item.Slug, value);
            case "id": return Same(item.Id, value);
            case "tags": return item.Tags.Any(t => Same(t, value));
            default: return Same(item.Field(field), value);
        }
    }
}
