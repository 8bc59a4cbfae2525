/*
 * Counts the distinct email addresses across the recipients of every model item returned for a
 * fixed identifier, and returns zero if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ALNEVIO.RSProduction.Framework.UI.Model;

namespace ALNEVIO.RSProduction.Framework
{
    public partial class UserIndex
    {

        public int UniqueEmailRecipients()
        {
            try
            {
                List<dynamic> emailAddresses = new List<dynamic>();

                foreach (dynamic node in environment.Model.GetItems(new Guid("d4c42182-871e-4e17-8a1b-f8036ae3ee25"), true))
                {
                    if (node.Recipient != null)
                    {
                        foreach (var emailAddress in node.Recipient.GetEmailAddresses())
                        {
                            emailAddresses.Add(emailAddress);
                        }
                    }
                }

                // Duplicates collapse only when the address objects compare equal through their
                // own Equals, since Distinct uses default equality here.
                return emailAddresses.Distinct().Count();
            }
            catch
            {
                // A failure looks the same to callers as having no recipients.
                return 0;
            }
        }
    }
}
