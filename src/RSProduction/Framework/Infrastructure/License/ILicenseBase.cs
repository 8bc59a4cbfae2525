using System;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Infrastructure.License
{
    /// <summary>
    /// A licence of the installation and the product features it enables.
    /// </summary>
    public interface ILicenseBase
    {
        long Installation { get; }
        DateTime? CreateDate { get; }
        DateTime? ExpireDate { get; }
        string AgreementNumber { get; }
        string Name { get; }
        string Description { get; }
        string Summary { get; }
        bool IsValid { get; }
        List<Guid> EnablesProductFeatures { get; set; }
    }
}
