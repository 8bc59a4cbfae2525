using DataRepositoryShared.Validation;
using ALNEVIO.RSProduction.Framework.UI.HelperClasses;

namespace ALNEVIO.RSProduction.Framework.UI.Model
{
    public abstract partial class BaseConfig
    {
        private RSMessageDispatcher _messageDispatcher = new RSMessageDispatcher();
        private RSXAMLConverter _xamlConverter = new RSXAMLConverter();
        private RSModelBinder _modelBinder = new RSModelBinder();
        /// <summary>
        /// Unlike the helpers above, this field has no initializer and stays null until it is
        /// assigned.
        /// </summary>
        private IDataValidator _validator;
    }
}
