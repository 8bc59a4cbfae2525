/*
 * Base for configuration checks: it holds the data model and environment that a subclass inspects
 * in IsValid, plus the configuration sections the check belongs to. A null model or environment
 * fails in the constructor.
 */
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.UI.Model;
using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public abstract class ConfigurationValidatorBase : IConfigurationValidator
    {
        public IDataModel Model { get; }
        public IEnvironment Environment { get; }
        public HashSet<ConfigurationSections> Sections { get; set; } = new HashSet<ConfigurationSections>();

        protected ConfigurationValidatorBase(IDataModel model, IEnvironment environment, params ConfigurationSections[] sections)
        {
            Model = model ?? throw new ArgumentNullException("model");
            Environment = environment ?? throw new ArgumentNullException("environment");
            // Replaces the empty set from the initializer and collapses repeated sections into one
            // entry; an explicitly passed null array makes the HashSet constructor throw
            // ArgumentNullException.
            Sections = new HashSet<ConfigurationSections>(sections);
        }

        public abstract IValidatorResult IsValid();
    }
}
