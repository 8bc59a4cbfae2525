/*
 * Works out a SecurityToken for a user and an item. The one-argument overload uses the
 * environment's current user. The two-argument overload first asks the product feature handler
 * whether the item is valid. If it is, the super admin gets a token built with true. If it is not,
 * every user gets false. Menu items then go to a membership check, and any other valid item gets
 * read, write and execute.
 */
using System;
using System.Linq;
using ALNEVIO.RSProduction.Framework.Data.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.License;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils;
using Unity;
using DataRepositoryShared;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class SecurityService : ISecurityService
    {
        private readonly IProductFeatureHandler featureHandler;
        private readonly IUnityContainer container;
        private readonly IEnvironment environment;

        private IRSProxyItem systemUser = null;
        private IRSProxyItem CurrentUser
        {
            get { return environment.CurrentUser; }
        }

        public SecurityService(IUnityContainer container, IEnvironment environment)
        {
            this.container = container;
            this.environment = environment;
            featureHandler = environment.ProductFeatureHandler;
        }

        public SecurityToken GetUserRights(IRSProxyItem item)
        {
            return GetUserRights(CurrentUser, item);
        }

        /// <summary>
        /// The user is dynamic, so its ID is resolved at run time. The feature check runs before
        /// the type check, so an invalid menu item is refused even to listed users.
        /// </summary>
        public SecurityToken GetUserRights(dynamic user, IRSProxyItem item)
        {
            if (RSInstances.RSSuperAdmin == user.ID && featureHandler.IsValid(item))
                return new SecurityToken(true);

            if (!featureHandler.IsValid(item))
                return new SecurityToken(false);

            var entityType = item.EntityTypeID;
            // An item counts as a menu item by its own type or its base type.
            if (entityType == RSEntityTypes.RSMenuItem || item.BaseTypeID == RSEntityTypes.RSMenuItem)
                return HandleMenuItem(user, item);

            return new SecurityToken
                {
                    CanExecute = true,
                    CanRead = true,
                    CanWrite = true,
                };
        }

        /// <summary>
        /// A menu with Users null, or with Users empty and no or empty UserGroups, is open to
        /// everyone. Otherwise the user must appear in Users or in a group's Users.
        /// </summary>
        private static SecurityToken HandleMenuItem(dynamic user, IRSProxyItem item)
        {
            dynamic menuItem = item;
            if (menuItem.Users != null)
            {
                // Not every menu type has UserGroups, so its existence is checked before it is
                // read.
                if (menuItem.Users.Count <= 0 && (!TypeHelper.PropertyExists(menuItem, "UserGroups") || ((RSReferenceCollectionBase)menuItem.UserGroups).Count == 0))
                    return new SecurityToken(true);
            }
            else
                return new SecurityToken(true);

           
            foreach (var menuUser in menuItem.Users)
            {
                if (menuUser.ID == user.ID)
                    return new SecurityToken(true);
            }

            if (TypeHelper.PropertyExists(menuItem, "UserGroups"))
            {
                foreach (var userGroup in menuItem.UserGroups)
                {
                    foreach (var u in userGroup.Users)
                    {
                        if (u.ID == user.ID)
                            return new SecurityToken(true);
                    }

                }
            }
            // Reached when restrictions exist and no entry's ID matches the user's.
            return new SecurityToken(false);
        }
    }
}
