/*
 * Exception with no message or data of its own, signalling an invalid page.
 */
using System;

namespace Welsatix.StructuredContent.Visualizer.Components.Exceptions
{
    public class InvalidPageException : Exception
    {
        public InvalidPageException()
        {

        }
    }
}
