/*
 * Fails the configuration when any producing-unit item in the data model has no caption.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System.Linq;
using DataRepositoryShared;
namespace ALNEVIO.RSProduction.Framework.Services
{
    public class MeasurePointNameValidator : ConfigurationValidatorBase
    {
        public MeasurePointNameValidator(IDataModel model, IEnvironment environment, params ConfigurationSections[] sections) : base(model, environment, sections)
        {
               
        }

        /// <summary>
        /// Any() stops at the first item with a null or empty caption; a model with no such items,
        /// including one with no producing units at all, passes.
        /// </summary>
        public override IValidatorResult IsValid()
        {
            var anyMeasurePointWithoutName = Model.GetItems(RSEntityTypes.RSProducingUnit, true).Where(x => string.IsNullOrEmpty(x.Caption)).Any();
            if (anyMeasurePointWithoutName)
                return new ValidatorResult(false, "Measure points without name");

            return new ValidatorResult(true, "");
        }
    }
}
