using Microsoft.Exchange.WebServices.Data;
using VCardReader;

namespace Dorletia.Metodi_VCard
{
    public static class VCardReaderMethods
    {
        public static void SetEmailAddresses(ref Contact contact, VCard card)
        {
            EmailAddressKey[] keys = { EmailAddressKey.EmailAddress1, EmailAddressKey.EmailAddress2, EmailAddressKey.EmailAddress3 };
            for (int i = 0; i < card.EmailAddresses.Count && i < keys.Length; i++)
            {
                contact.EmailAddresses[keys[i]] = card.EmailAddresses[i].Address;
            }
        }

        public static void SetDeliveryAddresses(ref Contact contact, VCard card)
        {
            foreach (VCardDeliveryAddress address in card.DeliveryAddresses)
            {
                PhysicalAddressKey key = PhysicalAddressKey.Other;
                if (address.AddressType.HasFlag(VCardDeliveryAddressTypes.Work))
                    key = PhysicalAddressKey.Business;
                else if (address.AddressType.HasFlag(VCardDeliveryAddressTypes.Home))
                    key = PhysicalAddressKey.Home;

                contact.PhysicalAddresses[key] = new PhysicalAddressEntry
                {
                    Street = address.Street,
                    City = address.City,
                    State = address.Region,
                    PostalCode = address.PostalCode,
                    CountryOrRegion = address.Country
                };
            }
        }

        public static void SetPhoneNumbers(ref Contact contact, VCard card)
        {
            foreach (VCardPhone phone in card.Phones)
            {
                bool work = phone.PhoneType.HasFlag(VCardPhoneTypes.Work);
                bool home = phone.PhoneType.HasFlag(VCardPhoneTypes.Home);
                PhoneNumberKey key;
                if (phone.PhoneType.HasFlag(VCardPhoneTypes.Cellular))
                    key = PhoneNumberKey.MobilePhone;
                else if (phone.PhoneType.HasFlag(VCardPhoneTypes.Pager))
                    key = PhoneNumberKey.Pager;
                else if (phone.PhoneType.HasFlag(VCardPhoneTypes.Fax))
                    key = work ? PhoneNumberKey.BusinessFax : home ? PhoneNumberKey.HomeFax : PhoneNumberKey.OtherFax;
                else
                    key = work ? PhoneNumberKey.BusinessPhone : home ? PhoneNumberKey.HomePhone : PhoneNumberKey.OtherTelephone;

                contact.PhoneNumbers[key] = phone.FullNumber;
            }
        }
    }
}
