// Stand-in of the remote content service: renders items with a visualizer's template into RenderResult shapes.
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Builds the HTML and result objects the render routes return. Fill swaps {{X}} and {{{X}}}
/// placeholders in a visualizer's Template for an item's values and leaves unknown names in place.
/// List joins filled items inside an sc-items block with an optional header and pager, and Detail
/// wraps one item and adds its OpenGraph data. Both take their item URLs from Link, so list links
/// and detail links use the same slug form.
/// </summary>
public class OpenGraphInfo
{
    public string Title { get; set; }
    public string Content { get; set; }
    public string KeyWords { get; set; }
    public string Link { get; set; }
    public string ImageUrl { get; set; }
}

public class RenderResult
{
    public string[] Scripts { get; set; } = Array.Empty<string>();
    public string[] CssFiles { get; set; } = Array.Empty<string>();
    public string Html { get; set; }
    public string ContentItemId { get; set; }
    public OpenGraphInfo OpenGraphInfo { get; set; }
    public object Metadata { get; set; }
    public object Pagination { get; set; }
}

public class DetailRenderResult : RenderResult
{
    public string Name { get; set; }
    public string Slug { get; set; }
    public DateTime UpdateDate { get; set; }
}

public class DetailRenderResultBatch
{
    public List<DetailRenderResult> RenderResults { get; set; }
    public bool IsLastBatch { get; set; }
}

public static class Renderer
{
    // {{X}} is HTML-encoded, {{{X}}} is inserted as it is.
    private static readonly Regex Placeholder = new(@"\{\{(\{?)\s*([\w.]+)\s*\}?\}\}");

    /// <summary>
    /// Link to an item's details: "{base}/{slug}" (the module's URL provider turns the last path segment into
    /// ContentItemSlug), or "{base}&amp;ContentItemSlug={slug}" when the base already has a query. No base, no link.
    /// </summary>
    public static string Link(string baseUrl, string slug)
    {
        if (string.IsNullOrEmpty(baseUrl))
        {
            return "";
        }

        var value = Uri.EscapeDataString(slug);
        return baseUrl.Contains('?') ? $"{baseUrl}&ContentItemSlug={value}" : $"{baseUrl.TrimEnd('/')}/{value}";
    }

    public static string Fill(VisualizerDef visualizer, ContentItem item, string link)
    {
        return Placeholder.Replace(visualizer?.Template ?? "", m =>
        {
            var name = m.Groups[2].Value;
            var value = name switch
            {
                "Id" => item.Id,
                "Name" => item.Name,
                "Slug" => item.Slug,
                "Tags" => string.Join(", ", item.Tags),
                "UpdateDate" => item.UpdateDate.ToString("yyyy-MM-dd"),
                "DetailsUrl" => link,
                _ => name.StartsWith("Field.") ? item.Field(name.Substring(6)) : m.Value
            };
            return m.Groups[1].Value == "{" ? value ?? "" : WebUtility.HtmlEncode(value ?? "");
        });
    }

    public static object Metadata(IEnumerable<ContentItem> items)
    {
        return items.Select(i => new { i.Id, i.Name, i.Slug }).ToList();
    }

    /// <summary>
    /// The items in a "sc-items" block, with the visualizer's header above and the pager below unless ignored.
    /// </summary>
    public static string List(VisualizerDef visualizer, IEnumerable<ContentItem> items, string linkBase, string language,
        string header, string pager)
    {
        var body = new StringBuilder($"<div class=\"sc-items\" lang=\"{WebUtility.HtmlEncode(language)}\">");
        foreach (var item in items)
        {
            body.Append(Fill(visualizer, item, Link(linkBase, item.Slug)));
        }
        body.Append("</div>");

        if (header == null && pager == null)
        {
            return body.ToString();
        }

        return $"<div class=\"sc-visualizer\">{header}{body}{pager}</div>";
    }

    /// <summary>
    /// Pager links "?Page=N" on the current page (keeping the tag filter); the current page is marked "sc-current".
    /// </summary>
    public static string Pager(int page, int pageCount, string currentPageUrl, string tags)
    {
        if (pageCount < 2)
        {
            return "";
        }

        var baseUrl = currentPageUrl ?? "";
        var html = new StringBuilder("<nav class=\"sc-pager\">");
        for (var n = 1; n <= pageCount; n++)
        {
            var href = baseUrl + (baseUrl.Contains('?') ? "&" : "?") + "Page=" + n
                       + (string.IsNullOrEmpty(tags) ? "" : "&filter=" + Uri.EscapeDataString(tags));
            var css = n == page ? "sc-page sc-current" : "sc-page";
            html.Append($"<a class=\"{css}\" data-page=\"{n}\" href=\"{WebUtility.HtmlEncode(href)}\">{n}</a>");
        }
        return html.Append("</nav>").ToString();
    }

    public static DetailRenderResult Detail(VisualizerDef visualizer, ContentItem item, string currentPageUrl, string language)
    {
        var link = Link(currentPageUrl, item.Slug);
        return new DetailRenderResult
        {
            Html = $"<div class=\"sc-visualizer sc-detail\" lang=\"{WebUtility.HtmlEncode(language)}\">{Fill(visualizer, item, link)}</div>",
            ContentItemId = item.Id,
            Name = item.Name,
            Slug = item.Slug,
            UpdateDate = item.UpdateDate,
            Metadata = Metadata(new[] { item }),
            OpenGraphInfo = new OpenGraphInfo
            {
                Title = item.Name,
                Content = item.Field("Summary") ?? item.Name,
                KeyWords = string.Join(",", item.Tags),
                Link = link,
                ImageUrl = item.Field("Image")
            }
        };
    }
}
