/*
 * Exception with no message or data, raised when a rendering is not found.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Exceptions
{
    public class RenderingNotFoundException : Exception
    {
        public RenderingNotFoundException()
        {

        }
    }
}
