using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Workflow.ComponentModel
{
    /// <summary>
    /// A loaded workflow: its input properties, the hash of its definition, and the exception of
    /// its last run.
    /// </summary>
    public interface IComponent
    {
        IEnumerable<IProperty> Properties { get; }
        string Hash { get; }
        Exception UnhandledException { get; }

        void UpdateHash();
        IComponent Clone();
    }
}
