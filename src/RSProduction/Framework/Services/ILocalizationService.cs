/*
 * Declares the lookup of language strings for the program and the model, with a current and a
 * fallback language, translation of field captions, and the adding of missing strings.
 */
using System;
using ALNEVIO.RSProduction.Framework.Infrastructure.Model;

namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// The language strings of the program and the model.
    /// </summary>
    public interface ILocalizationService
    {
        dynamic CurrentLanguage { get; set; }
        dynamic FallbackLanguage { get; set; }

        void Initialize();
        /// <summary>
        /// One overload takes a typed IRSMetaField, the other a dynamic field definition with a
        /// flag for the endpoint; both take an optional data type id.
        /// </summary>
        string GetFieldTranslation(IRSMetaField metaField, Guid? dataType = null);
        string GetFieldTranslation(dynamic fieldDefinition, bool endpoint = false, Guid? dataType = null);
        /// <summary>
        /// With addIfNew set, a parameter without a string may be added as a new one.
        /// </summary>
        string GetLanguageString(string parameter, bool addIfNew = false);
        string GetKeylessLanguageString(string value);
        string GetLocalPrefixStringAutoUpperCaseDontAddMissing(string prefix, string text);
        bool TranslationExists(string key);
        string GetLocalString(string key, string value, string desc, string code, bool addIfNew);
        void AddLocalString(string key, string code, string value, string description);
        void SetLanguage(dynamic language);
        object GetLanguageStringInstance(string key);
    }
}
