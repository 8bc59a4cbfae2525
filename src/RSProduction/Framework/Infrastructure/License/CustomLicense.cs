/*
 * Declares two license types that add no state or behavior of their own; each constructor passes
 * every argument unchanged to LicenseBase, so expiry checks and enabled feature lists come from
 * there.
 */
using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License {
  /// <summary>
  /// Sealed, so no type can derive from it.
  /// </summary>
  internal sealed class RSAndonLicense : LicenseBase, IRSAndonLicense {
    public RSAndonLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description, string summary,
      List<Guid> enabledProductFeatures) :
      base(installation, createDate, expireDate, agreementNumber, name, description, summary, enabledProductFeatures) { }
  }

  /// <summary>
  /// Unlike RSAndonLicense, this type is not sealed and can be derived from.
  /// </summary>
  internal class RSCustomLicense : LicenseBase, IRSCustomLicense {
    public RSCustomLicense(long installation, DateTime? createDate, DateTime? expireDate, string agreementNumber, string name, string description, string summary,
      List<Guid> enabledProductFeatures) :
      base(installation, createDate, expireDate, agreementNumber, name, description, summary, enabledProductFeatures) { }
  }
}
