using System;
using System.Text;
using System.Xml.Serialization;
using System.Collections.Generic;
using OpenPop.Mime.Header;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Seagull.Framework.Net.Mail;
using Seagull.Framework.Exceptions;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Helpers that split, check and join e-mail address lists.
    /// </summary>
    internal static class EmailAddress
    {
        /// <summary>
        /// Extracts a MailAddressCollection for each address from a line
        /// </summary>
        /// <param name="line">Line with addresses on it</param>
        /// <returns>MailAddressCollection of all found mail addresses</returns>
        internal static MailAddressCollection ExtractAddresses(string line)
        {
            // Create our output list
            MailAddressCollection returnCollection = new MailAddressCollection();
            // Null or empty input gives an empty collection, not an exception.
            if (String.IsNullOrEmpty(line))
            {
                return returnCollection;
            }
            line = line.Trim(new char[] { ',', ';' });  // Trim commas from the beginning and end of the string
            line = line.Replace(';', ',');  // Convert all ';' to ','

            // Strip out consecutive commas
            StringBuilder sb = new StringBuilder();
            bool lastCharacterWasComma = false;
            foreach (char c in line)
            {
                // Only add this character if it isn't a comma,
                // or if it is a comma and the last one wasn't
                if (c != ',' || (c == ',' && !lastCharacterWasComma))
                {
                    sb.Append(c);
                }
                lastCharacterWasComma = c == ',';
            }
            line = sb.ToString();

            // Add the whole string, we'll let the .NET framework work out which are the actual addresses.
            if (!string.IsNullOrWhiteSpace(line))
                returnCollection.Add(line);

            foreach (var address in returnCollection)
            {
                // Each parsed address must also match this pattern: a host of dotted labels or a
                // bracketed numeric prefix, ending in 2 or more letters or 1 to 3 digits. One failure
                // rejects the whole line.
                var isValidAddress = System.Text.RegularExpressions.Regex.IsMatch(address.Address, @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,}|[0-9]{1,3})(\]?)$");

                if (!isValidAddress)
                    throw new FormatException(string.Format(Seagull.Integrations.Properties.Resources.Msg_EmailTriggerIntegration_InvalidCharactersOfEmailAddress, address.Address));
            }


            return returnCollection;
        }

        /// <summary>
        /// Converts a list of MailAddress objects to a string with each address being seperated by a ';'
        /// </summary>
        /// <param name="addressList">List of MailAddress's to convert</param>
        /// <returns>string of addresses seperated with semicolons</returns>
        internal static string ConvertMailAddressListToString(List<RfcMailAddress> addressList)
        {
            // StringBuilder is much much quicker to use than just appending to a string (which has to create a new string for each append'd string)
            StringBuilder addressListString = new StringBuilder();
            foreach (RfcMailAddress mailAddress in addressList)
            {
                if (!string.IsNullOrWhiteSpace(mailAddress.Address))
                {                
                    if (addressListString.Length > 0)
                    {
                        addressListString.Append(String.Format(";{0}", mailAddress.Address));  // Use ';' rather than ','
                    }
                    else
                    {
                        addressListString.Append(mailAddress.Address);
                    }
                }
            }

            return addressListString.ToString();
        }
        /// <summary>
        /// Sets the From email address part from a semi-colon seperated list of email addresses
        /// </summary>
        /// <param name="mailMessage">Email message to have the From value set</param>
        /// <param name="from">semi-colon seperated list of email addresses to use for the email message's From value</param>
        internal static void SetFromAddress(MailMessage mailMessage, string from, bool replyTo = true)
        {
            // The MailAddress constructor throws FormatException if from cannot be parsed. By
            // default the same address also becomes the reply-to.
            mailMessage.From = new MailAddress(from);
            if(replyTo)
                mailMessage.ReplyToList.Add(new MailAddress(from));
        }
    }
}
