/*
 * Converts contact data between MYOB and local types. It splits a full name into first and last
 * parts and converts addresses in both directions. The outbound conversion limits each field's
 * length and decides which phone number goes into which slot.
 */
using System;
using MYOBContact = MYOB.AccountRight.SDK.Contracts.Version2.Contact.Contact;
using MYOBAddress = MYOB.AccountRight.SDK.Contracts.Version2.Contact.Address;
using MYOBCustomer = MYOB.AccountRight.SDK.Contracts.Version2.Contact.Customer;
using MYOB.AccountRight.SDK.Services.Contact;
using ObmeLor.Poster.MYOB;
using ObmeLor.Core;

namespace PRS.Shared.Posters.MYOB
{
    using Selnoto.Classes;

    public static class ContactMYOBUtils
    {
        public static void SplitName(string name, out string firstName, out string lastName)
        {
            // Splits on the first run of spaces only. "Ann Lee Ray" gives first "Ann" and last
            // "Lee Ray"; a single word leaves the last name empty; an empty name leaves both
            // empty.
            var parts = name.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            firstName = parts.Length > 0 ? parts[0] : "";
            lastName = parts.Length > 1 ? parts[1] : "";
        }

        public static ObmeLor.Core.Address ConvertAddress(this MYOBAddress address)
        {
            // Only the street, city, state and post code come back; MYOB phone, email and contact
            // name are dropped.
            return new ObmeLor.Core.Address()
            {
                Street = address.Street,
                City = address.City,
                State = address.State,
                PostCode = address.PostCode,
            };
        }

        public static MYOBAddress ConvertAddress(this ObmeLor.Core.Address address, int location, IContact contact)
        {
            var mobile = CoreUtils.Truncate(contact.Mobile, 21);
            var phone = CoreUtils.Truncate(contact.Telephone, 21);

            var myconAddress = new MYOBAddress
            {
                Location = location,
                Street = CoreUtils.Truncate(address.Street, 255),
                City = CoreUtils.Truncate(address.City, 255),
                State = CoreUtils.Truncate(address.State, 255),
                PostCode = CoreUtils.Truncate(address.PostCode, 11),
                Email = CoreUtils.Truncate(contact.Email, 255),
                ContactName = CoreUtils.Truncate(contact.Name, 25)
            };

            // When there is a mobile, it takes Phone1 and the telephone moves to Phone2. Otherwise
            // the telephone takes Phone1 and Phone2 stays unset.
            if (CoreUtils.IsNullOrWhiteSpace(mobile))
            {
                myconAddress.Phone1 = phone;
            }
            else
            {
                myconAddress.Phone1 = mobile;
                myconAddress.Phone2 = phone;
            }

            return myconAddress;
        }
    }
}
