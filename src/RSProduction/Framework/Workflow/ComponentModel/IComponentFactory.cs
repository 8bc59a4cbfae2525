namespace ALNEVIO.RSProduction.Framework.Workflow.ComponentModel
{
    /// <summary>
    /// Loads workflows from their XML.
    /// </summary>
    public interface IComponentFactory
    {
        IComponent CreateComponent(string name, string workflowXml);
    }
}
