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
        /// Passes as soon as one schedule template exists; their contents are not inspected.
        /// </summary>
        public override IValidatorResult IsValid()
        {
            // The Cast to object lets Any run over whatever sequence type GetItems returns.
            if(!Model.GetItems(RSEntityTypes.RSScheduleTemplate, true).Cast<object>().Any())
                return new ValidatorResult(false, "No RSScheduleTemplates");
            return new ValidatorResult(true, "");

        }
        
    }
}
