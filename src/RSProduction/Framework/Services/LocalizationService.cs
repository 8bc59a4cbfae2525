/*
 * Resolves UI text for the active language from per-language tables that map keys to text.
 * Initialize builds these tables from JSON files in Localization/Localization.zip under the
 * application folder, named after the codes in languageIdsByCode, and then adds the language
 * strings stored in the data model, so a database value replaces an archive value for the same
 * key. Lookups upper-case the key, try the current language, then the fallback language, and
 * finally return a supplied default or the key. GetLanguageString and GetKeylessLanguageString can
 * also take translations written into the input string itself. SetLanguage changes CurrentLanguage
 * and rebuilds every table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.Services;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils;
using ALNEVIO.RSProduction.Utils.Time;
using Newtonsoft.Json;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class LocalizationService : ILocalizationService
    {

        /// <summary>
        /// Maps a language ID to its table of upper-case key to translated text; Initialize
        /// replaces it with a new instance on each run.
        /// </summary>
        private Dictionary<Guid, Dictionary<string, string>> languageDictionary;
        /// <summary>
        /// Lookups by code are case-sensitive and go only through this map. A language that exists
        /// only in the database gets a table, but GetLocalString cannot reach it by code; it is
        /// reached through currentLanguage.ID in GetLanguageStringInstance.
        /// </summary>
        private Dictionary<string, Guid> languageIdsByCode = new Dictionary<string, Guid>
        {
            { "debug", new Guid("5f1aa1fd-7ac6-4990-8ff0-e476d942acb6") },
            { "lt", new Guid("0181d4b1-86c4-40eb-b1a8-e15b79a91aee") },
            { "CMN", new Guid("2318de82-8634-4089-bd16-cabd9a09cff6") },
            { "cs", new Guid("4a38291f-e176-498b-bb30-023424d7ed26") },
            { "fr-FR", new Guid("4b2033c8-d48c-4c15-8cab-d750a57dad96") },
            { "fi-FI", new Guid("4f78e976-8ed9-48b0-ad3b-5c5aa816a580") },
            { "ro", new Guid("5f893569-7833-4eaa-8389-57d14a79a5b5") },
            { "PO", new Guid("6c57a187-3bd5-4ebb-bdc8-fd2a55b32500") },
            { "EE", new Guid("6f5053aa-065a-425d-a0a5-94c442e58b82") },
            { "ja", new Guid("712732e3-96d0-4099-a628-be25df9cbe67") },
            { "da-DK", new Guid("735b1003-75bf-4d96-9b90-a96f2cfa04bd") },
            { "de", new Guid("74229cd5-d83f-43d7-b94e-fd849195fb85") },
            { "en-EN", new Guid("77103a82-13ac-44b6-bdd7-3f2877d779a2") },
            { "sv-SE", new Guid("8c976d07-534d-447c-8dd9-48a29f667bf3") },
            { "lv", new Guid("977d7a19-8081-48b8-bb9d-24458b67f54d") },
            { "zh_TW", new Guid("b06ee4fe-2c8a-45cc-b724-91da191b666c") },
            { "NO", new Guid("e05e1e7c-dc4b-49d0-8ba4-282bd8c5fab2") },
            { "ru-RU", new Guid("e829e5a9-c4fc-45f7-b7e3-e3c66ea33f35") },
            { "es", new Guid("fcd6240a-09ff-4032-b4c2-31f324c2e0cf") },
            { "it-IT", new Guid("fdf4d150-22b0-4e34-9dc0-9bd676a81550") },
            { "sk-SK", new Guid("c060e17e-1433-4788-9b99-0bb25f590176") },

        }; // lookup for language ids by language code
        private readonly IDataModel model;
        private readonly ILog log;
        private readonly ITranslationService translationService;
        /// <summary>
        /// Stays null until CurrentLanguage or SetLanguage assigns it. While it is null,
        /// GetLanguageString and GetLocalPrefixStringAutoUpperCaseDontAddMissing use the code
        /// "en-EN".
        /// </summary>
        private IRSProxyItem currentLanguage;
        private IRSProxyItem fallbackLanguage;




        /// <summary>
        /// Initialize runs here, before any current language exists, so the model must already be
        /// able to return the RSLanguage items.
        /// </summary>
        public LocalizationService(IDataModel model, ILog log, ITranslationService translationService)
        {
            this.model = model;
            this.log = log;
            this.translationService = translationService;
            Initialize();
        }


        #region ILocalizationService implementation

        /// <summary>
        /// valid datatype <see cref="IRSProxyItem"/>
        /// </summary>
        public dynamic CurrentLanguage
        {
            get
            {
                return currentLanguage;
            }
            set
            {
                // Applies the culture only when the assigned value differs from the stored one, so
                // assigning the same item again does nothing.
                if (currentLanguage != value)
                {
                    currentLanguage = value;

                    if (value != null && !string.IsNullOrWhiteSpace(value.Code))
                    {
                        try
                        {
                            // en-EN is passed to CultureInfo as "EN", and every other code is
                            // passed as it is. A name that CultureInfo rejects throws, the error
                            // is logged, and the new language stays assigned with the previous
                            // culture.
                            CultureInfo culture = new CultureInfo(value.Code != "en-EN" ? value.Code : "EN");
                            if (culture != null)
                            {
                                DateTimeExtensions.Culture = culture;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (log != null)
                            {
                                log.Error("Failed  to set culture from \"" + value.Code + "\", check your lang-codes!" , ex);
                            }
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// /// valid datatype <see cref="IRSProxyItem"/>
        /// </summary>
        public dynamic FallbackLanguage
        {
            get
            {
                return fallbackLanguage;
            }
            // Initialize overwrites this value with its own choice, so a fallback set here lasts
            // only until the next Initialize or SetLanguage call.
            set
            {
                fallbackLanguage = value;
            }
        }

        public void Initialize()
        {
            //if fallbackLanguage is null, it defaults to first language in data base
            fallbackLanguage = model.GetItems(DataRepositoryShared.RSEntityTypes.RSLanguage, true).FirstOrDefault(l => l.ID == new Guid("77103a82-13ac-44b6-bdd7-3f2877d779a2"));

            if (fallbackLanguage == null)
                fallbackLanguage = model.GetItems(DataRepositoryShared.RSEntityTypes.RSLanguage, true).FirstOrDefault();

            //Read in translation from Localization.zip

            languageDictionary = new Dictionary<Guid, Dictionary<string, string>>();

            var localizationFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Localization");
            var localizationArchivePath = System.IO.Path.Combine(localizationFolder, "Localization.zip");
            IList<ZipArchiveEntry> archiveEntries = null;
            ZipArchive archive = null;
            // Without the archive, archiveEntries stays null, the miss is logged below, and the
            // code languages keep their empty tables until the database pass fills them.
            if (File.Exists(localizationArchivePath))
            {
                archive = ZipFile.OpenRead(localizationArchivePath);
                archiveEntries = archive.Entries;
            }

            // Every code in languageIdsByCode gets an empty table before loading. That way an archive
            // file can replace it and the ContainsKey check below accepts it.
            foreach (var codeId in languageIdsByCode.Values)
            {
                if (!languageDictionary.ContainsKey(codeId))
                {
                    languageDictionary.Add(codeId, new Dictionary<string, string>());
                }
            }

            if (archiveEntries != null)
            {
                foreach (var entry in archiveEntries)
                {
                if (entry == null) continue;
                
                    // The file name without extension must match a languageIdsByCode key exactly,
                    // including case. For example, de.json loads into the table for "de".
                    var fileName = Path.GetFileNameWithoutExtension(entry.Name);
                    Guid languageId;
                    // When the file name is not in languageIdsByCode, TryGetValue leaves languageId
                    // as Guid.Empty, and the entry is logged and skipped.
                    languageIdsByCode.TryGetValue(fileName, out languageId);

                    if (languageId != Guid.Empty && languageDictionary.ContainsKey(languageId))
                    {
                        using (StreamReader sr = new StreamReader(entry.Open()))
                        {
                            var json = sr.ReadToEnd();
                            var localizationDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                            // A parsed file replaces the whole table instead of merging into it,
                            // and JSON null leaves the empty table in place. Archive keys are
                            // stored as written, but lookups upper-case the key, so only
                            // upper-case archive keys can be found.
                            if (localizationDictionary != null) languageDictionary[languageId] = localizationDictionary;
                        }
                    }
                    else
                    {
                        log.Error($"Failed to find {fileName} in Localization.zip or dictionary in LocalizationService","LocalizationService");
                    }

                }
            }
            else
            {
                log.Error("Failed to read langugage strings from Localization.zip","LocalizationService");
            }
            // Each entry stream is read to the end inside its using block, so the archive can be
            // disposed once the loop is done.
            archive?.Dispose();


            // get the rest of the language codes
            var languages = model.GetItems(DataRepositoryShared.RSEntityTypes.RSLanguage, true);
            foreach (var item in languages)
            {

                //if language have not been added in the code dictionary then add them, set without translation strings
                if (!languageDictionary.ContainsKey(item.ID))
                {
                    languageDictionary.Add(item.ID, new Dictionary<string, string>());
                }

                // Keys are upper-cased before they are stored, so "save" and "Save" both land on
                // SAVE and the later item wins. Empty or null keys are skipped.
                foreach (dynamic eachLanguageString in ((dynamic)item).LanguageStrings)
                {
                    //if language string key is not null or empty
                    if (!string.IsNullOrEmpty(eachLanguageString.Key))
                    {
                        //if translation dictionary not contain language string key add it
                        if (!languageDictionary[item.ID].ContainsKey(eachLanguageString.Key.ToUpper()))
                        {
                            languageDictionary[item.ID].Add(eachLanguageString.Key.ToUpper(), eachLanguageString.Value);
                        }
                        else //otherwise overwrite the existing translation
                        {
                            languageDictionary[item.ID][eachLanguageString.Key.ToUpper()] = eachLanguageString.Value;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// The field is looked up by its own ID, then by ReferenceEndpointID. If neither item
        /// exists, "*" + Caption marks the result as untranslated.
        /// </summary>
        public string GetFieldTranslation(IRSMetaField metaField, Guid? dataType = null)
        {
            bool endpoint = false;
            var fieldDefinition = model.GetItem(metaField.ID);
            if (fieldDefinition == null)
            {
                fieldDefinition = model.GetItem(metaField.ReferenceEndpointID);
                endpoint = true;
            }

            if (fieldDefinition == null) return "*" + metaField.Caption;
            else return GetFieldTranslation(fieldDefinition, endpoint, dataType);
        }

        /// <summary>
        /// Builds keys of the form FIELD_&lt;caption&gt;_&lt;name&gt;. When dataType resolves to an
        /// item, its caption is tried first, followed by the entity or data-type caption. For
        /// example, EntityType caption "Order" and Name "Due" give FIELD_ORDER_DUE if
        /// RemoveIllegalChars leaves both unchanged. If no key is found, the result is "*" + code.
        /// </summary>
        public string GetFieldTranslation(dynamic fieldDefinition, bool endpoint = false, Guid? dataType = null)
        {
            dynamic title;
            dynamic languageTranslation = null;
            string code;

            // For an endpoint, the data type supplies the caption and DestinationCaption supplies
            // the name part of the key; otherwise the entity type and Name are used.
            if (endpoint)
            {
                title = fieldDefinition.DataType;
                code = fieldDefinition.DestinationCaption;
            }
            else
            {
                title = fieldDefinition.EntityType;
                code = fieldDefinition.Name;
            }

            code = TypeHelper.RemoveIllegalChars(code);


            title = TypeHelper.RemoveIllegalChars(title.Caption);
            if (dataType != null)
            {
                var type = model.GetItem(dataType.Value);
                if (type != null)
                {
                    var data = TypeHelper.RemoveIllegalChars(type.Caption);
                    languageTranslation = GetLanguageStringInstance("FIELD_" + data.ToUpper() + "_" + code.ToUpper());
                }

            }

            //use the path to the endpoing as key, if null
            if (languageTranslation == null)
                languageTranslation = GetLanguageStringInstance("FIELD_" + title.ToUpper() + "_" + code.ToUpper());

            //if key was still null
            if (languageTranslation == null)
            {
                languageTranslation = "*" + code;
            }
            return languageTranslation;
        }

        /// <summary>
        /// Gets a localized string from given parameter, along with current language.
        /// </summary>
        /// <param name="parameter">phrases to be used in translation</param>
        /// <returns>message with translations linked to specific language</returns>
        public string GetLanguageString(string parameter, bool addIfNew = false)
        {
            string code = "en-EN";
            string fallbackCode = "en-EN";

            if (CurrentLanguage != null)
            {
                code = CurrentLanguage.Code;
                // The debug language shows the key part instead of any translation, for example
                // "SAVE" for "SAVE:de|Speichern".
                if (CurrentLanguage.Code == "debug")
                    return parameter.Split(':').FirstOrDefault();
            }

            //if fallbackLanguage has changed to another language,at time of filling in database, 
            //place the language for fallback in a variable.
            //there's a check further down if language strings can be found.

            if (fallbackLanguage != null)
            {
                fallbackCode = FallbackLanguage.Code;
            }
            if (!string.IsNullOrEmpty(parameter))
            {

                string[] parts = null;
                string key;
                if (parameter.Contains(":"))
                {
                    parts = parameter.Split(':');
                    key = parts[0];
                }
                else
                {
                    key = parameter;
                }
                // A parameter that starts with a colon has an empty key, for example ":de|x".
                if (string.IsNullOrEmpty(key)) return "-MISSING KEY-";


                // The code is passed on purpose, so the lookup uses this code rather than
                // CurrentLanguage. When nothing is found, GetLocalString returns the upper-cased
                // key because value is empty, and the check below catches that case.
                var currentLanguageString = GetLocalString(key, "", "", code, false);
                //if no language strings in the current languages or if language string is the same as key
                if (currentLanguageString == key.ToUpper() || string.IsNullOrEmpty(currentLanguageString))
                {
                    if (parts != null && parts.Count() > 0)
                    {
                        try
                        {
                            string inlineTexts = "";
                            // Parts after the first are joined again with ':' so that inline text
                            // can itself contain colons.
                            for (int i = 1; i < parts.Count(); i++)
                            {
                                if (i > 1)
                                {
                                    inlineTexts = inlineTexts + ":";
                                }
                                inlineTexts = inlineTexts + parts[i];
                            }

                            var list = inlineTexts.Split('|');

                            string matchedText = null;
                            // The list is read in code/text pairs. A match on the current code
                            // stops the search, and a fallback match is kept while the search goes
                            // on. An odd number of pieces makes list[i + 1] throw; the catch logs
                            // it, and the method returns currentLanguageString.
                            for (int i = 0; i < list.Length; i = i + 2)
                            {
                                if (list[i] == code || list[i] == fallbackCode)
                                {
                                    var text = list[i + 1];
                                    if (list[i + 1].Contains("{}"))
                                    {
                                        // Splitting on the characters '{' and '}' keeps only the
                                        // text before the first brace. For example, "Hello {}name"
                                        // gives "Hello ".
                                        text = list[i + 1].Split("{}".ToCharArray())[0];
                                    }
                                    if (list[i] == code)
                                    {
                                        matchedText = text;
                                        break;
                                    }
                                    else if (list[i] == fallbackCode)
                                    {
                                        matchedText = text;
                                    }
                                }
                            }
                            if (matchedText != null)
                            {
                                return matchedText;
                            }
                        }
                        catch (Exception ex)
                        {

                            log.UnhandledException(ex, "GetLanguageString");
                        }
                    }

                }
                // This is reached when a table entry was found or no inline text matched. In the
                // second case it is the upper-cased key.
                return currentLanguageString;
            }
            return "";
        }

        /// <summary>
        /// Picks the text for the current language from a '§'-separated list of 'code|text' entries.
        /// Falls back to the en-EN entry, or the first entry, when the current language is not found; '*' marks an entry without text.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public string GetKeylessLanguageString(string value)
        {
            // Input with neither separator is returned unchanged. Input with '|' but no '§' is
            // handled as a single entry.
            if (!value.Contains('§') && !value.Contains('|')) return value;
            var entries = value.Split('§');
            string resolvedText = null;
            // Reads the language from Environment.Current, not from this service's
            // CurrentLanguage.
            var currentLanguageCode = ALNEVIO.RSProduction.Framework.UI.Model.Environment.Current.LanguageCode;
            for (int i = 0; i < entries.Length; i++)
            {
                // This is a prefix match, so "de|Hallo" matches code "de". A current-language
                // entry with empty text is skipped and the search goes on.
                if (entries[i].StartsWith(currentLanguageCode))
                {
                    var codeAndText = entries[i].Split('|');
                    if (codeAndText.Length > 1 && codeAndText[1] != null && codeAndText[1] != "")
                    {
                        resolvedText = codeAndText[1];
                        break;
                    }
                }
                else if (entries[i].StartsWith("en-EN"))
                {
                    var codeAndText = entries[i].Split('|');
                    if (codeAndText.Length > 1) resolvedText = codeAndText[1];
                    else resolvedText = "*";
                }
                else if (resolvedText == null)
                {
                    var codeAndText = entries[i].Split('|');
                    if (codeAndText.Length > 1) resolvedText = codeAndText[1];
                    else resolvedText = "*";
                }
            }
            if (resolvedText == null) return "";
            return resolvedText;


        }




        /// <summary>
        /// gets translation for prefix 
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="text"></param>
        /// <returns></returns>
        public string GetLocalPrefixStringAutoUpperCaseDontAddMissing(string prefix, string text)
        {

            if (prefix != null && text.Length > 0)
            {
                String newText = prefix.ToUpper();
                newText += "_" + text.ToUpper().Replace(' ', '_');
                newText.Trim();

                string output = GetLocalString(newText, text, "", CurrentLanguage == null ? "en-EN" : CurrentLanguage.Code, false);

                if (!output.Equals(newText))
                {
                    return output;
                }
                else
                {
                    return text;
                }
            }
            else return text;
        }



        /// <summary>
        /// checks for a key (upper case)
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public bool TranslationExists(string key)
        {
            return languageDictionary.ContainsKey(currentLanguage.ID) && languageDictionary[currentLanguage.ID].ContainsKey(key);
        }

        /// <summary>
        /// Old method for getting language string, differing from the main getLanguageString method is that you need to specify all input.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="desc"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public string GetLocalString(string key, string value, string desc, string code, bool addIfNew)
        {
            // Order: the table for code, then the fallback table, then value if it is non-empty,
            // otherwise the upper-cased key. An unknown code leaves languageId at Guid.Empty, so
            // in practice only the fallback is tried.
            key = key.ToUpper();

            if (languageDictionary == null) return !string.IsNullOrEmpty(value) ? value : key;
            if (currentLanguage == null && string.IsNullOrEmpty(code)) return !string.IsNullOrEmpty(value) ? value : key;

            Guid languageId;

            // An empty code falls back to CurrentLanguage's code. A non-empty code always takes
            // precedence over it.
            if (CurrentLanguage != null && string.IsNullOrEmpty(code)) code = CurrentLanguage.Code;

            languageIdsByCode.TryGetValue(code, out languageId);

            if (languageDictionary.ContainsKey(languageId) && languageDictionary[languageId].ContainsKey(key))
                return languageDictionary[languageId][key];
            else if (fallbackLanguage != null && languageDictionary.ContainsKey(fallbackLanguage.ID) && languageDictionary[fallbackLanguage.ID].ContainsKey(key))
                return languageDictionary[fallbackLanguage.ID][key];
            else
                return !string.IsNullOrEmpty(value) ? value : key;
        }

        public void AddLocalString(string key, string code, string value, string description)
        {

        }

        /// <summary>
        /// need the data type for language RSProxyItem
        /// </summary>
        /// <param name="language"></param>
        public void SetLanguage(dynamic language)
        {
            // A null language is ignored. Otherwise the tables are rebuilt and fallbackLanguage is
            // chosen again, so both the database strings and any fallback set earlier are
            // refreshed.
            if (language != null)
            {
                CurrentLanguage = language;
                Initialize();
            }
        }

        #endregion

        #region Private Support Methods


        /// <summary>
        /// Returns null rather than the key when nothing matches, so that GetFieldTranslation can
        /// try its next key. Both currentLanguage and fallbackLanguage must be set, because their
        /// IDs are read directly.
        /// </summary>
        public object GetLanguageStringInstance(string key)
        {
            key = key.ToUpper();
            if (languageDictionary.ContainsKey(currentLanguage.ID) && languageDictionary[currentLanguage.ID].ContainsKey(key))
                return languageDictionary[currentLanguage.ID][key];
            else if (languageDictionary.ContainsKey(fallbackLanguage.ID) && languageDictionary[fallbackLanguage.ID].ContainsKey(key))
                return languageDictionary[fallbackLanguage.ID][key];
            else
                return null;
        }

        #endregion



    }
}
