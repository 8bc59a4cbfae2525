using ALNEVIO.RSProduction.Framework.Data.Model;

namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// What a user may do with an item of the model.
    /// </summary>
    public interface ISecurityService
    {
        SecurityToken GetUserRights(IRSProxyItem item);
        SecurityToken GetUserRights(dynamic user, IRSProxyItem item);
    }
}
