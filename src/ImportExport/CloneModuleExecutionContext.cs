/*
 * Reports whether the current thread is running a module clone by reading a per-thread named data
 * slot. Nothing in this class writes the slot; it only reads it.
 */
using System;
using System.Threading;
using DotNetNuke.Framework;

namespace Welsatix.StructuredContent.Visualizer.Components.ImportExport
{
    public class CloneModuleExecutionContext : ServiceLocator<ICloneModuleExecutionContext, CloneModuleExecutionContext>, ICloneModuleExecutionContext
    {
        private const string CloneModuleSlotName = "CloneModuleContext";

        protected override Func<ICloneModuleExecutionContext> GetFactory()
        {
            return () => new CloneModuleExecutionContext();
        }

        public bool GetCloneModuleContext()
        {
            var cloneModuleValue = Thread.GetData(Thread.GetNamedDataSlot(CloneModuleSlotName));
            if (cloneModuleValue == null)
                return false;

            // The slot is compared through its string form, so a boxed true (which prints as
            // "True") matches, and any other value gives false.
            return cloneModuleValue.ToString() == bool.TrueString;
        }
    }
}
