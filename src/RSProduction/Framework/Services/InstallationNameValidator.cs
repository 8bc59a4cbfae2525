/*
 * Fails the configuration when the installation has no caption.
 */
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class InstallationNameValidator : ConfigurationValidatorBase
    {
        public InstallationNameValidator(ALNEVIO.RSProduction.Framework.Data.Model.IDataModel model, ALNEVIO.RSProduction.Framework.UI.Model.IEnvironment environment, params ConfigurationSections[] sections) : base(model, environment, sections)
        {
        }

        /// <summary>
        /// A null or empty caption fails with "No caption", while whitespace-only text passes; a
        /// null Environment.Installation throws NullReferenceException instead of returning a
        /// result.
        /// </summary>
        public override IValidatorResult IsValid()
        {
            if (string.IsNullOrEmpty(Environment.Installation.Caption))
                return new ValidatorResult(false, "No caption");

            return new ValidatorResult(true, "");
        }

    }
}
