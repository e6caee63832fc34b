/*
 * Exception that carries the slug that could not be found.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Exceptions
{
    public class SlugNotFoundException : Exception
    {
        public SlugNotFoundException(string slug)
        {
            Slug = slug;
        }

        public string Slug { get; set; }
    }
}
