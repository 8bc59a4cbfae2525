/*
 * Fails the configuration when the installation has no SNI value.
 */
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class InstallationSNIValidator : ConfigurationValidatorBase
    {
        public InstallationSNIValidator(ALNEVIO.RSProduction.Framework.Data.Model.IDataModel model, ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment environment, params ConfigurationSections[] sections) : base(model, environment, sections)
        {
        }

        /// <summary>
        /// Only null is rejected, so any non-null value passes; a null Environment.Installation
        /// throws NullReferenceException.
        /// </summary>
        public override IValidatorResult IsValid()
        {
            if (Environment.Installation.SNI == null)
                return new ValidatorResult(false, "No SNI");

            return new ValidatorResult(true, "");
        }

    }
}
