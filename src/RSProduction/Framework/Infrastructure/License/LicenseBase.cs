using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License {
  /// <summary> This is the basic structure for the product license </summary>
  internal class LicenseBase : ILicenseBase {
    public LicenseBase(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description,
      string summary, List<Guid> enablesProductFeatures) {
      // Values are stored as passed; nothing is checked, so null strings or a null feature list
      // are accepted.
      Installation = installation;
      CreateDate = createDate;
      ExpireDate = expireDate;
      AgreementNumber = agreementNumber;
      Name = name;
      Description = description;
      Summary = summary;
      EnablesProductFeatures = enablesProductFeatures;
    }

    /// <summary>
    /// The installation identifier. This should refer to the integration install database
    /// </summary>
    public long Installation { get; }

    /// <summary>
    /// The creation date plays no part in validity.
    /// </summary>
    public DateTime? CreateDate { get; }

    /// <summary>
    /// The expiration date
    /// </summary>
    public DateTime? ExpireDate { get; }

    /// <summary>
    /// The agreement number for the software
    /// </summary>
    public string AgreementNumber { get; }

    /// <summary>
    /// A name ot identify the type of license
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// A capture for the background data
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// A summary of the license info
    /// </summary>
    public string Summary { get; }

    /// <summary>
    /// A missing expiry date means the licence never expires. The check uses local time and is
    /// inclusive, so an expiry of 17:00 is still valid at 17:00 exactly.
    /// </summary>
    public virtual bool IsValid => !this.ExpireDate.HasValue || this.ExpireDate.Value >= DateTime.Now;

    /// <summary>
    /// The list passed in is stored as given, not copied, and the setter can replace it, so changes
    /// by the caller show up here.
    /// </summary>
    public List<Guid> EnablesProductFeatures { get; set; }
  }
}
