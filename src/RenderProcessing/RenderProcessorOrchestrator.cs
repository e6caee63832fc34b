/*
 * Runs rendered HTML through each registered render processor that opts in, feeding each
 * processor's output to the next and returning the final text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welsatix.Common;
using Welsatix.StructuredContent.Visualizer.Components.Repositories.Dto;
using DotNetNuke.Entities.Modules;
using DotNetNuke.Framework;

namespace Welsatix.StructuredContent.Visualizer.Components.RenderProcessing
{
    public class RenderProcessorOrchestrator : ServiceLocator<IRenderProcessorOrchestrator, RenderProcessorOrchestrator>, IRenderProcessorOrchestrator
    {
        private readonly IEnumerable<IRenderProcessor> _renderProcessors;

        /// <summary>
        /// By default the processors come from the IoC container; the second constructor lets a
        /// caller supply them directly.
        /// </summary>
        public RenderProcessorOrchestrator()
            : this(IocUtil.GetInstanceContracts<IRenderProcessor>())
        {
        }

        public RenderProcessorOrchestrator(IEnumerable<IRenderProcessor> processors)
        {
            _renderProcessors = processors;
        }

        public string Process(string html, ModuleInfo module, Settings visualizerSettings)
        {
            // ShouldProcess is asked about the original html, not about the output of earlier
            // processors, because the Where lambda captures the parameter. Processors run in the
            // enumeration's order, and with none selected the input is returned unchanged.
            return _renderProcessors
                .Where(p => p.ShouldProcess(html, module, visualizerSettings))
                .Aggregate(html, (current, p) => p.Process(current, module, visualizerSettings));
        }

        protected override Func<IRenderProcessorOrchestrator> GetFactory()
        {
            return () => new RenderProcessorOrchestrator();
        }
    }
}
