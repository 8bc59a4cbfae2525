/*
 * Passes validation when the model returns at least one RSProducingUnit item, and otherwise fails
 * with a "No measure points" message.
 */
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using DataRepositoryShared;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class MeasurePointExistsValidator : ConfigurationValidatorBase
    {
        public MeasurePointExistsValidator(IDataModel model, IEnvironment environment, params ConfigurationSections[] sections):base(model, environment, sections)
        {
        }

        public override IValidatorResult IsValid()
        {
            // Any() stops at the first item, so a single returned RSProducingUnit is enough to
            // pass, while an empty sequence gives a failing result.
            if(!Model.GetItems(RSEntityTypes.RSProducingUnit, true).Any())
                return new ValidatorResult(false, "No measure points");
            return new ValidatorResult(true, "");
        }
    }
}
