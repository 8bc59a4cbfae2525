using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.Workflow.ComponentModel;

namespace ALNEVIO.RSProduction.Framework.Workflow
{
    /// <summary>
    /// Runs a workflow for an event with the given input properties.
    /// </summary>
    public interface IExecutor
    {
        void Execute(IComponent component, ISystemEvent systemEvent, IProperty[] parameters);
    }
}
