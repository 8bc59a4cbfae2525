// Stand-in for the workflow engine (IComponentFactory, IComponent, IExecutor, IProperty), which is
// not in this tree and would outgrow all its callers. It keeps a workflow's XML, hashes it, reads
// its declared input properties (<Property Name="..." Type="..."/>), clones it, and logs each
// execution with the event's type; it does not run the activities of the workflow.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Event;
using ALNEVIO.RSProduction.Framework.Workflow.ComponentModel;

namespace ALNEVIO.RSProduction.Framework.Workflow
{
    public class WorkflowEngine : IComponentFactory, IExecutor
    {
        private readonly ILog _log;

        public WorkflowEngine(ILog log)
        {
            _log = log;
        }

        public IComponent CreateComponent(string name, string workflowXml)
        {
            return new WorkflowComponent(name, workflowXml);
        }

        public void Execute(IComponent component, ISystemEvent systemEvent, IProperty[] parameters)
        {
            var workflow = (WorkflowComponent)component;
            _log.Information("Workflow " + workflow.Name + " executed for " + systemEvent.GetType().FullName + " with " + parameters.Length + " parameter(s)", "WorkflowEngine");
        }

        private class WorkflowComponent : IComponent
        {
            private readonly string _xml;
            private readonly List<IProperty> _properties;

            public WorkflowComponent(string name, string xml)
            {
                Name = name;
                _xml = xml ?? "";
                _properties = string.IsNullOrWhiteSpace(_xml) ? new List<IProperty>() : XDocument.Parse(_xml).Descendants()
                    .Where(e => e.Name.LocalName == "Property")
                    .Select(e => (IProperty)new WorkflowProperty { DataType = FindType((string)e.Attribute("Type")) })
                    .ToList();
                UpdateHash();
            }

            public string Name { get; private set; }
            public IEnumerable<IProperty> Properties => _properties;
            public string Hash { get; private set; }
            public Exception UnhandledException { get; private set; }

            public void UpdateHash()
            {
                Hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_xml)));
            }

            public IComponent Clone()
            {
                return new WorkflowComponent(Name, _xml);
            }

            private static Type FindType(string name)
            {
                return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name ?? "")).FirstOrDefault(t => t != null);
            }
        }

        private class WorkflowProperty : IProperty
        {
            public Type DataType { get; set; }
            public object Value { get; set; }
        }
    }
}
