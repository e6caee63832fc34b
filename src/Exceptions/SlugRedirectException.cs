/*
 * Exception that carries the requested slug and the slug or address to redirect to.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Exceptions
{
    public class SlugRedirectException : Exception
    {
        public SlugRedirectException(string slug, string redirectTo)
        {
            Slug = slug;
            RedirectTo = redirectTo;
        }

        public string Slug { get; set; }

        public string RedirectTo { get; set; }
    }
}
