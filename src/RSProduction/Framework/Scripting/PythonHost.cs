/*
 * Hosts IronPython for the model. InitializePythonEngine compiles the Script text of the Python
 * library items into one block, and CreateEmptyScopeWithEnvironment runs that block in each new
 * scope after binding the environment. ExecuteExpression runs code in such a scope and counts the
 * outcome. ExecuteExpression uses _engine without a null check, so a scope must be created first.
 */
using System;
using System.Linq;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using Unity;
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Framework.Scripting
{
    /// <summary>
    /// Python over IronPython. Every scope starts with the code of the model's Python library
    /// items (their Script) and the environment as "environment".
    /// </summary>
    public class PythonHost : IPythonHost
    {
        private readonly IUnityContainer _container;
        private ScriptEngine _engine;
        private CompiledCode _library;

        public PythonHost(IUnityContainer container)
        {
            _container = container;
        }

        private IEnvironment Environment
        {
            get { return _container.Resolve<IEnvironment>(); }
        }

        public void InitializePythonEngine()
        {
            var engine = IronPython.Hosting.Python.CreateEngine();
            // Empty or missing scripts are skipped; the rest are joined by newlines into one
            // statement block.
            string code = string.Join("\n", Environment.Model.GetItems(RSEntityTypes.RSPythonLibrary, true)
                .Select(item => (string)((dynamic)item).Script?.Value)
                .Where(script => !string.IsNullOrEmpty(script)));
            _library = engine.CreateScriptSourceFromString(code, Microsoft.Scripting.SourceCodeKind.Statements).Compile();
            // If Compile throws, neither field is assigned, so the previous engine and library
            // stay in use.
            _engine = engine;
        }

        public ScriptScope CreateEmptyScopeWithEnvironment()
        {
            if (_engine == null)
                InitializePythonEngine();
            var scope = _engine.CreateScope();
            // Set before the library runs, so library code can use "environment" at top level.
            scope.SetVariable("environment", Environment);
            _library.Execute(scope);
            return scope;
        }

        /// <summary>
        /// Runs the code in the scope and returns its value; each run is counted in the statistics.
        /// </summary>
        public dynamic ExecuteExpression(string expression, ScriptScope scope)
        {
            var statistics = Environment.Statistics;
            try
            {
                var result = _engine.Execute(expression, scope);
                statistics?.PythonScriptExecuted();
                return result;
            }
            catch (Exception)
            {
                statistics?.PythonScriptExecutionFailed();
                // Counted as failed, then rethrown with its original stack.
                throw;
            }
        }
    }
}
