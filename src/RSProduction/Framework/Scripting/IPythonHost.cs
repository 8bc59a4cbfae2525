using Microsoft.Scripting.Hosting;

namespace ALNEVIO.RSProduction.Framework.Scripting
{
    /// <summary>
    /// Runs the Python code of the model: entity methods, create scripts and the code of the
    /// Python library items.
    /// </summary>
    public interface IPythonHost
    {
        /// <summary>
        /// Builds the engine anew with the code of the Python library items.
        /// </summary>
        void InitializePythonEngine();

        /// <summary>
        /// A scope with the library code loaded and the environment set as "environment".
        /// </summary>
        ScriptScope CreateEmptyScopeWithEnvironment();

        dynamic ExecuteExpression(string expression, ScriptScope scope);
    }
}
