/*
 * Holds one untyped result value for IContinuousTaskResult; the Result property simply reads and
 * writes a private field with no checks or conversion.
 */
namespace ALNEVIO.RSProduction.Framework.Infrastructure.Event
{
    public class ContinuousTaskResult : IContinuousTaskResult
    {
        private object _result;

        public ContinuousTaskResult()
        {
        }

        public object Result
        {
            get
            {
                return this._result;
            }
            set
            {
                this._result = value;
            }
        }
    }
}
