/*
 * Fails the configuration when the data model holds no schedule template items.
 */
using System.Linq;
using System.Linq.Expressions;
using DataRepositoryShared;
namespace ALNEVIO.RSProduction.Framework.Services
{
    public class SchedulingExistsValidator : ConfigurationValidatorBase
    {
        public SchedulingExistsValidator(ALNEVIO.RSProduction.Framework.Data.Model.IDataModel model, ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment environment, params ConfigurationSections[] sections) : base(model, environment, sections)
        {
        }

        /// <summary>
        /// Any() returns after the first item, so not every template is enumerated; the Sections
        /// set plays no part in the result.
        /// </summary>
        public override IValidatorResult IsValid()
        {
            if(!Model.GetItems(RSEntityTypes.RSScheduleTemplate, true).Any())
                return new ValidatorResult(false, "No RSScheduleTemplates");
            return new ValidatorResult(true, "");

        }
        
    }
}
