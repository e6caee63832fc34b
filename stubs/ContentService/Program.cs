// Stand-in of the remote content service: the HTTP routes (tokens, instances, basic info, items, import/export, render API, editor script).
using System.Globalization;
using System.Text.Json.Serialization;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
});
builder.Services.AddCors();

var app = builder.Build();
var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
var gate = new SemaphoreSlim(1);

app.UseCors(p => p.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod().WithExposedHeaders("Location"));
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "dist")),
    RequestPath = "/visualizer/dist"
});

// Every api/ route but POST api/Tokens needs a bearer token issued here; requests run one at a time.
app.Use(async (ctx, next) =>
{
    var request = ctx.Request;
    if (request.Path.StartsWithSegments("/api")
        && !(HttpMethods.IsPost(request.Method) && request.Path.Equals("/api/Tokens", StringComparison.OrdinalIgnoreCase)))
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || !store.Tokens.ContainsKey(header.Substring(7).Trim()))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
    }

    await gate.WaitAsync();
    try
    {
        await next();
    }
    finally
    {
        gate.Release();
    }
});

app.MapPost("/api/Tokens", (TokenRequest request) =>
{
    var token = Guid.NewGuid().ToString("N");
    store.Tokens[token] = request;
    return Results.Ok(new { Token = token });
});

app.MapGet("/api/VisualizerInstances/{id}", (string id) => Found(store.Instance(id)));

app.MapPost("/api/VisualizerInstances", (string previousVisualizerInstanceId, VisualizerInstance creation) =>
{
    if (store.Visualizer(creation.VisualizerId) == null
        || (!string.IsNullOrEmpty(creation.DetailsVisualizerId) && store.Visualizer(creation.DetailsVisualizerId) == null))
    {
        return Results.BadRequest(new { Message = "Unknown visualizer" });
    }

    var previous = store.Instance(previousVisualizerInstanceId);
    creation.Id = previous?.Id ?? Guid.NewGuid().ToString();
    creation.ContentItemIds ??= new();
    creation.ReferencedContentItemIds ??= new();
    if (creation.PageSize <= 0)
    {
        creation.PageSize = previous?.PageSize > 0 ? previous.PageSize : 10;
    }
    Store.Put(store.VisualizerInstances, creation, i => Store.Same(i.Id, creation.Id));
    return Results.Ok(creation);
});

app.MapDelete("/api/VisualizerInstances/{id}", (string id) =>
    store.VisualizerInstances.RemoveAll(i => Store.Same(i.Id, id)) > 0 ? Results.Ok() : Results.NotFound());

app.MapGet("/api/ContentTypes/{id}/BasicInfo", (string id) => Found(store.ContentType(id)));
app.MapGet("/api/ContentTypes/BasicInfo", (string name) => Found(store.ContentTypes.FirstOrDefault(c => Store.Same(c.Name, name))));
app.MapGet("/api/Visualizers/{id}/BasicInfo", (string id) => VisualizerInfo(store.Visualizer(id)));
app.MapGet("/api/Visualizers/BasicInfo", (string name) => VisualizerInfo(store.Visualizers.FirstOrDefault(v => Store.Same(v.Name, name))));

app.MapGet("/api/ContentItems", (string contentTypeId) =>
    store.ContentItems.Where(i => contentTypeId == null || Store.Same(i.ContentTypeId, contentTypeId)).OrderBy(i => i.Name).ToList());

// Creates or updates an item; a changed slug is kept in OldSlugs so RenderDetail can redirect it.
app.MapPost("/api/ContentItems", (ContentItem posted) =>
{
    if (store.ContentType(posted.ContentTypeId) == null || string.IsNullOrWhiteSpace(posted.Name))
    {
        return Results.BadRequest(new { Message = "A name and a known content type are required" });
    }

    var existing = store.Item(posted.Id);
    var slug = string.IsNullOrWhiteSpace(posted.Slug)
        ? System.Text.RegularExpressions.Regex.Replace(posted.Name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-')
        : posted.Slug.Trim();
    if (store.ContentItems.Any(i => i != existing && Store.Same(i.Slug, slug)))
    {
        return Results.Conflict(new { Message = $"Slug '{slug}' is in use" });
    }

    var item = existing ?? new ContentItem { Id = Guid.NewGuid().ToString() };
    if (existing != null && !Store.Same(existing.Slug, slug) && !item.OldSlugs.Contains(existing.Slug, StringComparer.OrdinalIgnoreCase))
    {
        item.OldSlugs.Add(existing.Slug);
    }
    item.OldSlugs.RemoveAll(s => Store.Same(s, slug));
    foreach (var other in store.ContentItems.Where(i => i != item))
    {
        other.OldSlugs.RemoveAll(s => Store.Same(s, slug));
    }
    item.ContentTypeId = posted.ContentTypeId;
    item.Name = posted.Name;
    item.Slug = slug;
    item.Tags = posted.Tags ?? new();
    item.Fields = posted.Fields ?? new();
    var now = DateTime.UtcNow;
    item.UpdateDate = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    if (existing == null)
    {
        store.ContentItems.Add(item);
    }
    return Results.Ok(item);
});

app.MapDelete("/api/ContentItems/{id}", (string id) =>
    store.ContentItems.RemoveAll(i => Store.Same(i.Id, id)) > 0 ? Results.Ok() : Results.NotFound());

// Export snapshots the instance with its visualizers, content type and items; import writes it back with the same ids.
app.MapPost("/api/ImportExport/Export", (ExportRequest request) =>
{
    var token = Guid.NewGuid().ToString("N");
    var job = new Job { IsCompleted = true };
    var instance = store.Instance(request.VisualizerInstanceId);
    if (instance == null)
    {
        job.ErrorMessages.Add($"Visualizer instance {request.VisualizerInstanceId} not found");
    }
    else
    {
        var visualizers = new[] { instance.VisualizerId, instance.DetailsVisualizerId }.Select(store.Visualizer).Where(v => v != null).ToList();
        var items = store.ItemsOf(instance).Concat(instance.ReferencedContentItemIds.Select(store.Item).Where(i => i != null)).Distinct().ToList();
        store.Exports[token] = Store.Copy(new Snapshot
        {
            Instance = instance,
            Visualizers = visualizers,
            ContentTypes = visualizers.Select(v => store.ContentType(v.ContentTypeId)).Where(c => c != null).Distinct().ToList(),
            Items = items
        });
    }
    store.ExportJobs[token] = job;
    return Results.Ok(new { Token = token });
});

app.MapGet("/api/ImportExport/Export/{token}", (string token) => Found(store.ExportJobs.GetValueOrDefault(token)));

app.MapPost("/api/ImportExport/Import", (ImportRequest request) =>
{
    var token = Guid.NewGuid().ToString("N");
    var job = new Job { IsCompleted = true };
    if (request.ExportToken == null || !store.Exports.TryGetValue(request.ExportToken, out var exported))
    {
        job.ErrorMessages.Add($"Export {request.ExportToken} not found");
    }
    else
    {
        var snapshot = Store.Copy(exported);
        void Write<T>(List<T> list, T value, Func<T, string> id, string kind)
        {
            if (!request.OverwriteCollisions && list.Any(x => Store.Same(id(x), id(value))))
            {
                job.ErrorMessages.Add($"{kind} {id(value)} exists and was kept");
                return;
            }
            Store.Put(list, value, x => Store.Same(id(x), id(value)));
        }

        snapshot.ContentTypes.ForEach(c => Write(store.ContentTypes, c, x => x.Id, "Content type"));
        snapshot.Visualizers.ForEach(v => Write(store.Visualizers, v, x => x.Id, "Visualizer"));
        snapshot.Items.ForEach(i => Write(store.ContentItems, i, x => x.Id, "Content item"));
        Write(store.VisualizerInstances, snapshot.Instance, x => x.Id, "Visualizer instance");
    }
    store.ImportJobs[token] = job;
    return Results.Ok(new { Token = token });
});

app.MapGet("/api/ImportExport/Import/{token}", (string token) => Found(store.ImportJobs.GetValueOrDefault(token)));

// Render API. An unknown instance is a 404 without a body (the module drops its version then).
app.MapGet("/api/VisualizerEngine/Render", (string visualizerInstanceId, string language, string currentPageUrl) =>
    WithInstance(visualizerInstanceId, (instance, visualizer) =>
    {
        var items = store.ItemsOf(instance);
        return Results.Ok(new RenderResult
        {
            Html = Renderer.List(visualizer, items, null, language, visualizer.Header ?? "", ""),
            ContentItemId = items.Count == 1 ? items[0].Id : null,
            Metadata = Renderer.Metadata(items)
        });
    }));

app.MapGet("/api/VisualizerEngine/RenderList", (HttpRequest request, string visualizerInstanceId, string language, string page,
        string currentPageUrl, string detailsUrl, string tags, bool? ignoreHeader, bool? ignoreFooter) =>
    WithInstance(visualizerInstanceId, (instance, visualizer) =>
    {
        var pageNumber = int.TryParse(page, out var p) && p > 0 ? p : 1;
        var tagList = (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var filter = Store.Filter(request.Query["$filter"]);

        // An item passes the tag filter when it has any of the tags.
        var items = store.ItemsOf(instance)
            .Where(i => tagList.Length == 0 || i.Tags.Any(t => tagList.Contains(t, StringComparer.OrdinalIgnoreCase)))
            .Where(filter)
            .ToList();
        var pageSize = instance.PagingEnabled ? instance.PageSize : Math.Max(items.Count, 1);
        var pageCount = (items.Count + pageSize - 1) / pageSize;
        var pageItems = items.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();

        // Items link to detailsUrl; a list-and-details instance without one links to the current page; else no links.
        var linkBase = !string.IsNullOrEmpty(detailsUrl) ? detailsUrl
            : instance.Type == VisualizerType.ListAndDetailsPage ? currentPageUrl : null;
        var header = ignoreHeader == true ? null : visualizer.Header ?? "";
        var pager = ignoreFooter == true ? null : Renderer.Pager(pageNumber, pageCount, currentPageUrl, string.Join(",", tagList));
        return Results.Ok(new RenderResult
        {
            Html = Renderer.List(visualizer, pageItems, linkBase, language, header, pager),
            Metadata = Renderer.Metadata(pageItems),
            Pagination = new Dictionary<string, object>
            {
                ["totalItems"] = items.Count,
                ["pageSize"] = pageSize,
                ["page"] = pageNumber,
                ["totalPages"] = pageCount
            }
        });
    }));

app.MapGet("/api/VisualizerEngine/RenderDetail", (HttpRequest request, string visualizerInstanceId, string language, string slug,
        string currentPageUrl) =>
    WithInstance(visualizerInstanceId, (instance, visualizer) =>
    {
        var items = store.ItemsOf(instance);
        var item = items.FirstOrDefault(i => Store.Same(i.Slug, slug));
        if (item != null)
        {
            return Results.Ok(Renderer.Detail(DetailsVisualizer(instance, visualizer), item, currentPageUrl, language));
        }

        // An old slug answers 301 to the same request with the item's current slug.
        var moved = items.FirstOrDefault(i => i.OldSlugs.Contains(slug ?? "", StringComparer.OrdinalIgnoreCase));
        if (moved != null)
        {
            var query = request.Query.Select(q => new KeyValuePair<string, string>(q.Key, q.Key == "slug" ? moved.Slug : q.Value.ToString()));
            return Results.Redirect($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{QueryString.Create(query)}", true);
        }

        return Results.Json(new { Type = 0 }, statusCode: StatusCodes.Status404NotFound);
    }));

// Items changed after modifiedSince, oldest first, 3 at a time (ties with the last one ride along); the caller asks
// for the next batch with the newest UpdateDate it got.
app.MapGet("/api/VisualizerEngine/RenderDetailBatch", (string visualizerInstanceId, string language, string modifiedSince,
        string currentPageUrl) =>
    WithInstance(visualizerInstanceId, (instance, visualizer) =>
    {
        var since = DateTime.TryParse(modifiedSince, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : DateTime.MinValue;
        var changed = store.ItemsOf(instance).Where(i => i.UpdateDate > since).OrderBy(i => i.UpdateDate).ThenBy(i => i.Id).ToList();
        var count = Math.Min(3, changed.Count);
        while (count < changed.Count && changed[count].UpdateDate == changed[count - 1].UpdateDate)
        {
            count++;
        }

        var details = DetailsVisualizer(instance, visualizer);
        return Results.Ok(new DetailRenderResultBatch
        {
            RenderResults = changed.Take(count).Select(i => Renderer.Detail(details, i, currentPageUrl, language)).ToList(),
            IsLastBatch = count == changed.Count
        });
    }));

// Items related to the item of slug (looked up in the referenced instance): the instance's ReferencedContentItemIds
// when set, else the items of its visualizer's content type sharing a tag with it.
app.MapGet("/api/VisualizerEngine/RenderRelatedContent", (string visualizerInstanceId, string language,
        string referencedVisualizerInstanceId, string slug, string currentPageUrl) =>
    WithInstance(visualizerInstanceId, (instance, visualizer) =>
    {
        var referenced = store.Instance(referencedVisualizerInstanceId);
        var pool = referenced != null ? store.ItemsOf(referenced) : store.ContentItems;
        var current = pool.FirstOrDefault(i => Store.Same(i.Slug, slug))
                      ?? pool.FirstOrDefault(i => i.OldSlugs.Contains(slug ?? "", StringComparer.OrdinalIgnoreCase));

        var related = instance.ReferencedContentItemIds.Count > 0
            ? instance.ReferencedContentItemIds.Select(store.Item).Where(i => i != null && i != current).ToList()
            : current == null
                ? new List<ContentItem>()
                : store.ItemsOf(instance).Where(i => i != current && i.Tags.Intersect(current.Tags, StringComparer.OrdinalIgnoreCase).Any()).ToList();

        return Results.Ok(new RenderResult
        {
            Html = Renderer.List(visualizer, related, currentPageUrl, language, visualizer.Header ?? "", ""),
            ContentItemId = current?.Id,
            Metadata = Renderer.Metadata(related)
        });
    }));

app.Run();

IResult Found(object value) => value == null ? Results.NotFound() : Results.Ok(value);

IResult VisualizerInfo(VisualizerDef v) => v == null ? Results.NotFound() : Results.Ok(new { v.Id, v.Name, v.IsSystem, v.ContentTypeId });

VisualizerDef DetailsVisualizer(VisualizerInstance instance, VisualizerDef visualizer) =>
    store.Visualizer(instance.DetailsVisualizerId) ?? visualizer;

IResult WithInstance(string id, Func<VisualizerInstance, VisualizerDef, IResult> render)
{
    var instance = store.Instance(id);
    var visualizer = instance == null ? null : store.Visualizer(instance.VisualizerId);
    if (visualizer == null)
    {
        return Results.NotFound();
    }

    try
    {
        return render(instance, visualizer);
    }
    catch (FormatException e)
    {
        return Results.BadRequest(new { e.Message });
    }
}
