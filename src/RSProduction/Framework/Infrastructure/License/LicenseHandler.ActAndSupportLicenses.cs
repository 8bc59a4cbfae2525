/*
 * Declares two license types built on LicenseBase. RSActLicense adds nothing to the shared license
 * data, and RSStandardSupportLicense also carries a ticket count. Both pass every shared value
 * unchanged to the LicenseBase constructor. The LicenseHandler partial declaration here adds no
 * members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Cache;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Newtonsoft.Json;


using Newtonsoft.Json.Linq;


namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    public sealed partial class LicenseHandler : ILicenseHandler
    {
    }

    #region License Objects

    internal sealed class RSActLicense : LicenseBase, IRSActLicense
    {
        public RSActLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description, string summary, List<Guid> enabledProductFeatures)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enabledProductFeatures)
        {
        }
        
    }

    internal class RSStandardSupportLicense : LicenseBase,IRSStandardSupportLicense
    {
        /// <summary>
        /// Set only by the constructor and read-only afterwards; no range is checked, so any long
        /// value, including zero or a negative number, is kept as given.
        /// </summary>
        public long Tickets { get; }

        public RSStandardSupportLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description, string summary, List<Guid> enabledProductFeatures, long tickets)
            : base(installation, createDate, expireDate, agreementNumber, name, description, summary, enabledProductFeatures)
        {
            this.Tickets = tickets;
        }
    }
    #endregion
}
