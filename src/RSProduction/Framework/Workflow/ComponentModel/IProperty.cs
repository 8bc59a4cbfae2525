using System;

namespace ALNEVIO.RSProduction.Framework.Workflow.ComponentModel
{
    /// <summary>
    /// An input property of a workflow.
    /// </summary>
    public interface IProperty
    {
        Type DataType { get; }
        object Value { get; set; }
    }
}
