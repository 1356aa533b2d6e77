// Stand-in for the VCardReader library (not the real one): ReadInto hands the parsing on to FolkerKinzel.VCards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FolkerKinzel.VCards;
using FolkerKinzel.VCards.Enums;
using FolkerKinzel.VCards.Models;
using FolkerKinzel.VCards.Models.Properties;

namespace VCardReader
{
    [Flags]
    public enum VCardPhoneTypes
    {
        Default = 0,
        Home = 1,
        Work = 2,
        Cellular = 4,
        Fax = 8,
        Pager = 16,
        Voice = 32
    }

    [Flags]
    public enum VCardDeliveryAddressTypes
    {
        Default = 0,
        Home = 1,
        Work = 2
    }

    public class VCardNote
    {
        public string Text { get; set; }
    }

    public class VCardEmailAddress
    {
        public string Address { get; set; }
    }

    public class VCardPhone
    {
        public string FullNumber { get; set; }
        public VCardPhoneTypes PhoneType { get; set; }
    }

    public class VCardDeliveryAddress
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string Region { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public VCardDeliveryAddressTypes AddressType { get; set; }
    }

    public class VCard
    {
        public List<VCardNote> Notes { get; } = new List<VCardNote>();
        public List<string> Nicknames { get; } = new List<string>();
        public List<VCardEmailAddress> EmailAddresses { get; } = new List<VCardEmailAddress>();
        public List<VCardDeliveryAddress> DeliveryAddresses { get; } = new List<VCardDeliveryAddress>();
        public List<VCardPhone> Phones { get; } = new List<VCardPhone>();
        public string Organization { get; set; }
        public DateTime? Anniversary { get; set; }
        public DateTime? BirthDate { get; set; }
        public string AdditionalNames { get; set; }
        public string FamilyName { get; set; }
        public string GivenName { get; set; }
        public string FormattedName { get; set; }
        public string Department { get; set; }
        public string Assistant { get; set; }
        public string Manager { get; set; }
        public string Title { get; set; }
        public string Office { get; set; }
    }

    public class VCardReader
    {
        public void ReadInto(VCard card, TextReader reader)
        {
            FolkerKinzel.VCards.VCard vc = Vcf.Parse(reader.ReadToEnd()).FirstOrDefault();
            if (vc == null)
            {
                return;
            }

            // The package leaves absent properties null; empty values are mapped to null too.
            IEnumerable<T> All<T>(IEnumerable<T> items) where T : class => (items ?? Enumerable.Empty<T>()).Where(x => x != null);
            string Text(IEnumerable<TextProperty> items) => All(items).Select(p => p.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v));
            string Join(IEnumerable<string> parts) => parts == null || !parts.Any() ? null : string.Join(" ", parts);
            string X(string key) => All(vc.NonStandards).FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))?.Value;
            DateTime? Date(IEnumerable<DateAndOrTimeProperty> items)
            {
                DateAndOrTime d = All(items).FirstOrDefault()?.Value;
                return d?.DateOnly?.ToDateTime(TimeOnly.MinValue) ?? d?.DateTimeOffset?.DateTime;
            }

            Name n = All(vc.NameViews).FirstOrDefault()?.Value;
            card.FamilyName = Join(n?.Surnames);
            card.GivenName = Join(n?.Given);
            card.AdditionalNames = Join(n?.Given2);
            card.FormattedName = Text(vc.DisplayNames);
            card.Title = Text(vc.Titles);
            card.BirthDate = Date(vc.BirthDayViews);
            card.Anniversary = Date(vc.AnniversaryViews);
            card.Assistant = X("X-MS-ASSISTANT");
            card.Manager = X("X-MS-MANAGER");
            card.Office = X("X-MS-OFFICE");

            Organization org = All(vc.Organizations).FirstOrDefault()?.Value;
            if (org != null)
            {
                card.Organization = string.Join(";", new[] { org.Name ?? "" }.Concat(org.Units ?? Array.Empty<string>()));
                card.Department = org.Units?.FirstOrDefault();
            }

            card.Notes.AddRange(All(vc.Notes).Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => new VCardNote { Text = p.Value }));
            card.Nicknames.AddRange(All(vc.NickNames).SelectMany(p => p.Value ?? Array.Empty<string>()));
            card.EmailAddresses.AddRange(All(vc.EMails).Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => new VCardEmailAddress { Address = p.Value }));

            foreach (TextProperty tel in All(vc.Phones).Where(p => !string.IsNullOrEmpty(p.Value)))
            {
                PCl cls = tel.Parameters.PropertyClass ?? default;
                Tel type = tel.Parameters.PhoneType ?? default;
                VCardPhoneTypes t = VCardPhoneTypes.Default;
                t |= cls.HasFlag(PCl.Home) ? VCardPhoneTypes.Home : 0;
                t |= cls.HasFlag(PCl.Work) ? VCardPhoneTypes.Work : 0;
                t |= type.HasFlag(Tel.Cell) ? VCardPhoneTypes.Cellular : 0;
                t |= type.HasFlag(Tel.Fax) ? VCardPhoneTypes.Fax : 0;
                t |= type.HasFlag(Tel.Pager) ? VCardPhoneTypes.Pager : 0;
                t |= type.HasFlag(Tel.Voice) ? VCardPhoneTypes.Voice : 0;
                card.Phones.Add(new VCardPhone { FullNumber = tel.Value, PhoneType = t });
            }

            foreach (AddressProperty adr in All(vc.Addresses).Where(p => p.Value != null))
            {
                PCl cls = adr.Parameters.PropertyClass ?? default;
                VCardDeliveryAddressTypes t = VCardDeliveryAddressTypes.Default;
                t |= cls.HasFlag(PCl.Home) ? VCardDeliveryAddressTypes.Home : 0;
                t |= cls.HasFlag(PCl.Work) ? VCardDeliveryAddressTypes.Work : 0;
                card.DeliveryAddresses.Add(new VCardDeliveryAddress
                {
                    Street = Join(adr.Value.Street),
                    City = Join(adr.Value.Locality),
                    Region = Join(adr.Value.Region),
                    PostalCode = Join(adr.Value.PostalCode),
                    Country = Join(adr.Value.Country),
                    AddressType = t
                });
            }
        }
    }
}
