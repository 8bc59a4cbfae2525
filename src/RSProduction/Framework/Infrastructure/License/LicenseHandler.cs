/*
 * Tracks which product licenses the current installation holds and exposes each one, together with
 * a validity flag, to the rest of the application. Load checks that the environment's installation
 * exists and has a LicenseKey property, then hands the installation ID and key to the two-argument
 * Load overload, and broadcasts a LicenseLoadedMessage when that overload returns true. The
 * per-product fields and the license collections are shared state, read through getters that take
 * updateLicenseLock and written only through private setters. GenerateLicenseKeyFromDefinitions
 * works the other way round: it looks up an installation item in the model, builds an envelope
 * from it, serializes it to JSON and encrypts it into a key string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using ALNEVIO.RSProduction.Utils;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// The License Handler is used to determine what functionality is available to the user
    /// </summary>
    public sealed partial class LicenseHandler : ILicenseHandler
    {
        #region Member Variables

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILog log;
        /// <summary>
        /// Supplies the installation record, the item model used for key generation and the current
        /// user's admin-rights flag.
        /// </summary>
        private readonly IEnvironment environment;
        /// <summary>
        /// Used to broadcast a LicenseLoadedMessage after a successful load.
        /// </summary>
        private readonly IMessenger messenger;
        private string currentLicenseKey;
        /// <summary>
        /// Every loaded license; its count feeds OnlyWebEdition and it is handed out by
        /// AllLicenses.
        /// </summary>
        private readonly List<ILicenseBase> licenses = new List<ILicenseBase>();
        private readonly List<IRSCustomLicense> customLicenses = new List<IRSCustomLicense>();
        /// <summary>
        /// One slot per product, null until assigned through the matching private setter; each
        /// HasValid flag treats null as not licensed.
        /// </summary>
        private IRSActLicense rsActLicense;
        private IRSAndonLicense rsAndonLicense;
        private IRSCMMSLicense rsCMMSLicense;
        private IRSStandardSupportLicense standardSupportLicense;
        private IRSEnergyLicense rsEnergyLicense;
        private IRSOEETrackLicense rsOEETrackLicense;
        private IRSOEEPulseLicense rsOEEPulseLicense;
        private IRSOEETeamLicense rsOEETeamLicense;
        private IRSWoodEditionLicense rsWoodEditionLicense;
        private IRSMonitorIntegrationLicense rsMonitorIntegrationLicense;
        private IRSWebLicense rsWebLicense;

        /// <summary>
        /// Fixed identifiers of model item definitions; in this code only INSTALLATIONGUID is
        /// passed to the model, to fetch installation items.
        /// </summary>
        private readonly Guid RSANDONLICENSEGUID = new Guid("b97fa84c-be21-4b39-b391-00d8e9305ba9");
        private readonly Guid RSCMMSLICENSEGUID = new Guid("45891a64-2347-4a21-8c76-7376e70ffe0a");
        private readonly Guid STANDARDLICENSEGUID = new Guid("3a98fabd-82c8-4443-9b3a-b1f053a4db31");
        private readonly Guid RSACTLICENSEGUID = new Guid("c3f9187f-172e-4e80-9fa6-61447715a729");
        private readonly Guid CUSTOMLICENSEGUID = new Guid("cc6c6853-1199-45bb-90dd-e85ab7dcf082");
        private readonly Guid INSTALLATIONGUID = new Guid("d5b1cad4-42b9-4e4a-8bf4-57a57cb601b3");
        private readonly Guid RSENERGYLICENSEGUID = new Guid("c008ab43-ee36-44e2-8495-cb2f8b04525e");
        private readonly Guid RSWOODEDITIONLICENSEGUID = new Guid("75284763-b208-4cdd-b2e0-24f79239c15e");
        private readonly Guid RSMONITORINTEGRATIONLICENSEGUID = new Guid("f992ca5d-12f8-489e-be1d-c440a9901ccd");
        private readonly Guid RSOEETRACKLICENSEGUID = new Guid("d3c2e7c8-676e-4478-9263-49b14c1f0e41");
        private readonly Guid RSOEEPULSELICENSEGUID = new Guid("9c9782b7-db84-48d5-8026-b4c8c3a0364d");
        private readonly Guid RSOEETEAMLICENSEGUID = new Guid("23eb873d-bca7-4e80-b696-2ed2c6126b44");
        private readonly Guid RSWEBLICENSEGUID = new Guid("9dbc61fa-02b6-49f0-81d0-430298874adc");
        #endregion

        /// <summary>
        /// Guards reads of the license fields and collections so readers see references written
        /// under the same lock.
        /// </summary>
        readonly object updateLicenseLock = new object();

        /// <summary>
        /// Only stores the dependencies; no license is available until Load runs.
        /// </summary>
        public LicenseHandler(IEnvironment environment, ILog log, IMessenger messenger)
        {
            this.log = log;
            this.environment = environment;
            this.messenger = messenger;
        }

        /// <summary>
        /// Can be set only from inside this class.
        /// </summary>
        public bool ValidLicenseKeyIsInstalled { get; private set; }
        public IEnumerable<ILicenseBase> AllLicenses
        {
            get
            {
                lock (updateLicenseLock)
                {
                    // The lock covers only fetching the reference; callers receive the list object
                    // itself, so enumeration happens after the lock is released.
                    return this.licenses;
                }
            }
        }
        public bool HasValidRSOEELicense
        {
            get
            {
                // True when at least one OEE edition is present and valid, e.g. Track null, Pulse
                // valid and Team null gives true; each operand reads its license through a locked
                // getter.
                return this.HasValidRSOEETrackLicense || this.HasValidRSOEEPulseLicense || this.HasValidRSOEETeamLicense;
            }
        }

        public bool HasValidRSOEETrackLicense
        {
            get
            {
                // Reads the property twice, taking the lock twice; a null slot short-circuits to
                // false before IsValid is touched.
                return this.RSOEETrackLicense != null && this.RSOEETrackLicense.IsValid;
            }
        }
        public IRSOEETrackLicense RSOEETrackLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsOEETrackLicense;
                }
            }
            private set
            {
                this.rsOEETrackLicense = value;
            }
        }


        public bool HasValidRSOEEPulseLicense
        {
            get
            {
                return this.RSOEEPulseLicense != null && this.RSOEEPulseLicense.IsValid;
            }
        }

        public IRSOEEPulseLicense RSOEEPulseLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsOEEPulseLicense;
                }
            }
            private set
            {
                this.rsOEEPulseLicense = value;
            }
        }

        public bool HasValidRSOEETeamLicense
        {
            get
            {
                return this.RSOEETeamLicense != null && this.RSOEETeamLicense.IsValid;
            }
        }

        public IRSOEETeamLicense RSOEETeamLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsOEETeamLicense;
                }
            }
            private set
            {
                this.rsOEETeamLicense = value;
            }
        }

        public bool HasValidStandardSupportLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    // Unlike the sibling flags this one holds the lock while calling the getter,
                    // which locks again; Monitor locks in C# are re-entrant, so the same thread
                    // does not block itself.
                    return this.StandardSupportLicense != null && this.StandardSupportLicense.IsValid;
                }
            }
        }

        public IRSStandardSupportLicense StandardSupportLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.standardSupportLicense;
                }
            }
            private set
            {
                this.standardSupportLicense = value;
            }
        }
        public bool HasValidRSActLicense
        {
            get
            {
                // Same null-then-IsValid rule as the other HasValid flags.
                return this.RSActLicense != null && this.RSActLicense.IsValid;
            }
        }

        public IRSActLicense RSActLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsActLicense;
                }
            }
            private set
            {
                this.rsActLicense = value;
            }
        }


        /// <summary>
        /// Exposed without a HasValid counterpart in this code, so callers must check null and
        /// IsValid themselves.
        /// </summary>
        public IRSAndonLicense RSAndonLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsAndonLicense;
                }
            }
            private set
            {
                this.rsAndonLicense = value;
            }
        }

        public IRSCMMSLicense RSCMMSLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsCMMSLicense;
                }
            }
            private set
            {
                this.rsCMMSLicense = value;
            }
        }

        public IRSWoodEditionLicense RSWoodEditionLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsWoodEditionLicense;
                }
            }
            private set
            {
                this.rsWoodEditionLicense = value;
            }
        }

        public IRSMonitorIntegrationLicense RSMonitorIntegrationLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsMonitorIntegrationLicense;
                }
            }
            private set
            {
                this.rsMonitorIntegrationLicense = value;
            }
        }

        public bool HasValidRSEnergyLicense
        {
            get
            {
                // Null energy license yields false rather than throwing.
                return this.RSEnergyLicense != null && this.RSEnergyLicense.IsValid;
            }
        }
        public IRSEnergyLicense RSEnergyLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsEnergyLicense;
                }
            }
            private set
            {
                this.rsEnergyLicense = value;
            }
        }        
        /// <summary>
        /// Returns the custom-license list object itself under the lock, like AllLicenses.
        /// </summary>
        public IEnumerable<IRSCustomLicense> CustomLicenses
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.customLicenses;
                }
            }
        }
        public bool HasValidRSCMMSLicense
        {
            get
            {
                // Null-then-IsValid check, reading the CMMS license through its locked getter.
                return this.RSCMMSLicense != null && this.RSCMMSLicense.IsValid;
            }
        }

        public bool HasValidRSWoodEditionLicense
        {
            get
            {
                // Same pattern for the wood edition license.
                return this.RSWoodEditionLicense != null && this.RSWoodEditionLicense.IsValid;
            }
        }

        public bool HasValidRSMonitorIntegrationLicense
        {
            get
            {
                // Same pattern for the monitor integration license.
                return this.RSMonitorIntegrationLicense != null && this.RSMonitorIntegrationLicense.IsValid;
            }
        }

        public bool HasValidRSWebLicense
        {
            get
            {
                // Same pattern for the web license.
                return this.RSWebLicense != null && this.RSWebLicense.IsValid;
            }
        }

        public IRSWebLicense RSWebLicense
        {
            get
            {
                lock (updateLicenseLock)
                {
                    return this.rsWebLicense;
                }
            }

            private set
            {
                this.rsWebLicense = value;
            }
        }

        public bool OnlyWebEdition
        {
            get
            {
                // All three conditions must hold: exactly one loaded license, that the web license
                // is valid, and a user without admin rights; for example one valid web license and
                // an admin user gives false, as does a valid web license alongside a second
                // license.
                return this.licenses.Count == 1 && this.HasValidRSWebLicense && !environment.CurrentUserHasAdminRights;
            }
        }
        #region Class Methods

        /// <summary>
        /// Load elements that this license handler depends on.
        /// </summary>
        public void Load()
        {
            // Checked first because every following step reads members of the installation.
            if (environment.Installation == null)
                throw new NotSupportedException("Installation cannot be null.");

            // The installation is examined by property name, so an installation type without a
            // LicenseKey member is rejected here instead of failing at the dynamic access below.
            if (!ALNEVIO.RSProduction.Utils.TypeHelper.PropertyExists(environment.Installation, "LicenseKey"))
                throw new NotSupportedException("License is not supported in this installation");

            // The overload's boolean result decides whether listeners are notified; on false
            // nothing is sent and no exception is raised here.
            if (this.Load(environment.Installation.InstallationID, environment.Installation.LicenseKey))
                messenger.Send(new LicenseLoadedMessage());
        }

        /// <summary>
        /// Generates a license key based on the model item definitons.
        /// </summary>
        /// <returns>License key</returns>
        public string GenerateLicenseKeyFromDefinitions(Int64 installationNumber)
        {
            // Typed dynamic because the model items are accessed by member name (InstallationID)
            // only at runtime.
            dynamic installationObject = null;
            try
            {
                // Matches the first installation item whose InstallationID equals the argument; no
                // match leaves null, and any exception from the model or the dynamic member access
                // is caught below.
                installationObject = this.environment.Model.GetItems(this.INSTALLATIONGUID,true).Cast<dynamic>().FirstOrDefault(x => x.InstallationID == installationNumber);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a failed lookup falls through to the
                // empty-key branch instead of propagating.
                this.log.UnhandledException(ex, "GenerateLicenseKeyFromDefinitions");
            }

            string licenseKey;

            if (installationObject != null)
            {
                // Converted to object and back to dynamic before JSON serialization; the JSON text
                // of this envelope is what gets encrypted.
                dynamic ledger = (object)this.BuildLicenseEnvelopeFromDefinitions(installationObject);

                //License ledger
                string licenseLedger = JsonConvert.SerializeObject(ledger);

                //Encrypt Key
                string licenseKeyEncrypted = this.EncryptLicenseKey(licenseLedger);

                licenseKey = (string)licenseKeyEncrypted;
            }
            else
            {
                // An unknown installation number or a failed lookup yields an empty string, not
                // null or an exception, so callers must test for empty.
                licenseKey = "";
            }
            // Either the encrypted envelope or the empty string from the branch above.
            return licenseKey;
        }
        #endregion
    }
  }
