/*
 * Maps a row of client_requisites holding a client's company and head details, legal and factual
 * addresses, bank account, passport data, contact names, plate and email. A copy constructor and
 * an Address-based constructor build instances. Equals compares two records field by field,
 * AddressEquals checks whether one record's legal and factual addresses match, and SetBank
 * overwrites just the four bank fields. Every value assigned to Plate, including from the copy
 * constructor, is run through Functions.PlateToLatin.
 */
using Quaratra.Tools;
using ServiceStack.DataAnnotations;
using System;

namespace Quaratra.Model.DataBaseTables
{
    [Alias("client_requisites")]
    public class Requisites
    {
        [Alias("id")]
        public int Id { get; set; }

        [Alias("client_id")]
        public int ClientId { get; set; }

        [Alias("inn")]
        public string Inn { get; set; }

        [Alias("legalform_id")]
        public int LegalForm { get; set; }

        [Alias("full_name")]
        public string FirmFullName { get; set; }

        [Alias("short_name")]
        public string FirmShortName { get; set; }

        [Alias("heads_name")]
        public string ChifName { get; set; }

        [Alias("heads_position")]
        public string ChifPost { get; set; }

        [Alias("heads_inn")]
        public string ChifInn { get; set; }

        [Alias("heads_phone")]
        public string ChifPhone { get; set; }

        [Alias("ogrn")]
        public string Ogrn { get; set; }

        [Alias("kpp")]
        public string Kpp { get; set; }

        [Alias("okpo")]
        public string Okpo { get; set; }

        [Alias("okato")]
        public string Okato { get; set; }

        [Alias("oktmo")]
        public string Oktmo { get; set; }

        [Alias("legal_address_zip_code")]
        public string ZipCode { get; set; }

        [Alias("legal_address_region_name")]
        public string Region { get; set; }

        [Alias("legal_address_city")]
        public string Town { get; set; }

        [Alias("legal_address_street")]
        public string Street { get; set; }

        [Alias("legal_address_house")]
        public string House { get; set; }

        [Alias("fact_address_zip_code")]
        public string ZipCodeF { get; set; }

        [Alias("fact_address_region_name")]
        public string RegionF { get; set; }

        [Alias("fact_address_city")]
        public string TownF { get; set; }

        [Alias("fact_address_street")]
        public string StreetF { get; set; }

        [Alias("fact_address_house")]
        public string HouseF { get; set; }

        [Alias("bank_bik")]
        public string Bik { get; set; }

        [Alias("bank_name")]
        public string BankName { get; set; }

        [Alias("bank_kor_schet")]
        public string CorrAccaunt { get; set; }

        [Alias("bank_schet")]
        public string Accaunt { get; set; }

        [Alias("is_ip")]
        public bool IsIp { get; set; }

        [Alias("document_scan")]
        public int DocumentScan { get; set; }

        [Alias("pasp_num")]
        public string PaspNum { get; set; }

        [Alias("pasp_cod")]
        public string PaspCod { get; set; }

        [Alias("pasp_who")]
        public string PaspWho { get; set; }

        [Alias("pasp_date")]
        public DateTime PaspDate { get; set; }

        [Alias("type_contacts")]
        public int Type { get; set; }

        [Alias("name")]
        public string Name { get; set; }

        [Alias("surname")]
        public string SurName { get; set; }

        [Alias("patron")]
        public string Patron { get; set; }

        /// <summary>
        /// Backing field for Plate; it only ever holds values that went through PlateToLatin.
        /// </summary>
        private string _plate;
        [Alias("plate")]
        public string Plate
        {
            get
            {
                return _plate;
            }
            set
            {
                // The converted value is what gets stored, so reading Plate back may not return
                // the exact string that was assigned.
                _plate = Functions.PlateToLatin(value);
            }
        }

        [Alias("email")]
        public string Email { get; set; }


        public Requisites() { }

        /// <summary>
        /// Copies each mapped property except ChifPhone, which stays at its default. The argument
        /// must not be null.
        /// </summary>
        public Requisites(Requisites requisites)
        {
            Id = requisites.Id;
            ClientId = requisites.ClientId;
            Inn = requisites.Inn;
            LegalForm = requisites.LegalForm;
            FirmFullName = requisites.FirmFullName;
            FirmShortName = requisites.FirmShortName;
            ChifName = requisites.ChifName;
            ChifPost = requisites.ChifPost;
            ChifInn = requisites.ChifInn;
            Ogrn = requisites.Ogrn;
            Kpp = requisites.Kpp;
            Okpo = requisites.Okpo;
            Okato = requisites.Okato;
            Oktmo = requisites.Oktmo;
            ZipCode = requisites.ZipCode;
            Region = requisites.Region;
            Town = requisites.Town;
            Street = requisites.Street;
            House = requisites.House;
            ZipCodeF = requisites.ZipCodeF;
            RegionF = requisites.RegionF;
            TownF = requisites.TownF;
            StreetF = requisites.StreetF;
            HouseF = requisites.HouseF;
            Bik = requisites.Bik;
            BankName = requisites.BankName;
            CorrAccaunt = requisites.CorrAccaunt;
            Accaunt = requisites.Accaunt;
            DocumentScan = requisites.DocumentScan;
            IsIp = requisites.IsIp;
            PaspCod = requisites.PaspCod;
            PaspNum = requisites.PaspNum;
            PaspWho = requisites.PaspWho;
            PaspDate = requisites.PaspDate;
            Name = requisites.Name;
            SurName = requisites.SurName;
            Patron = requisites.Patron;
            // Going through the Plate setter runs PlateToLatin on the source's already converted
            // plate a second time.
            Plate = requisites.Plate;
            Email = requisites.Email;
            Type = requisites.Type;
        }

        /// <summary>
        /// Both the legal and the factual address get the same Address parts, each passed through
        /// GetNonNull. All other fields keep their defaults.
        /// </summary>
        public Requisites(Address requisites)
        {
            ZipCode = requisites.ZipCode.GetNonNull();
            Region = requisites.Region.GetNonNull();
            Town = requisites.Town.GetNonNull();
            Street = requisites.Street.GetNonNull();
            House = requisites.House.GetNonNull();

            ZipCodeF = requisites.ZipCode.GetNonNull();
            RegionF = requisites.Region.GetNonNull();
            TownF = requisites.Town.GetNonNull();
            StreetF = requisites.Street.GetNonNull();
            HouseF = requisites.House.GetNonNull();
        }

        /// <summary>
        /// Compares field by field. Where only the left side goes through GetNonNull, a null there
        /// still compares unequal with a null on the right. Inn, ChifInn, Name, SurName, Patron,
        /// Plate and Email are compared with string.Equals, so a null in any of them matches only
        /// a null. ChifPhone and DocumentScan are not compared.
        /// </summary>
        public bool Equals(Requisites yRequisites)
        {
            // Because Id and ClientId come first, two rows with identical content but different
            // keys never match. This is an overload, not an override of object.Equals, so
            // collections and default equality checks do not use it. The argument must not be
            // null, since its members are read directly.
            if (Id == yRequisites.Id &&
                ClientId == yRequisites.ClientId &&
                string.Equals(Inn, yRequisites.Inn) &&
                LegalForm == yRequisites.LegalForm &&
                FirmFullName.GetNonNull().Equals(yRequisites.FirmFullName) &&
                FirmShortName.GetNonNull().Equals(yRequisites.FirmShortName) &&
                ChifName.GetNonNull().Equals(yRequisites.ChifName) &&
                ChifPost.GetNonNull().Equals(yRequisites.ChifPost) &&
                string.Equals(ChifInn, yRequisites.ChifInn) &&
                Ogrn.GetNonNull().GetNonNull().Equals(yRequisites.Ogrn) &&
                Kpp.GetNonNull().Equals(yRequisites.Kpp) &&
                Okpo.GetNonNull().Equals(yRequisites.Okpo) &&
                Okato.GetNonNull().Equals(yRequisites.Okato) &&
                Oktmo.GetNonNull().Equals(yRequisites.Oktmo) &&
                ZipCode.GetNonNull().Equals(yRequisites.ZipCode) &&
                Region.GetNonNull().Equals(yRequisites.Region) &&
                Town.GetNonNull().Equals(yRequisites.Town) &&
                Street.GetNonNull().Equals(yRequisites.Street) &&
                House.GetNonNull().Equals(yRequisites.House) &&
                ZipCodeF.GetNonNull().Equals(yRequisites.ZipCodeF) &&
                RegionF.GetNonNull().Equals(yRequisites.RegionF) &&
                TownF.GetNonNull().Equals(yRequisites.TownF) &&
                StreetF.GetNonNull().Equals(yRequisites.StreetF) &&
                HouseF.GetNonNull().Equals(yRequisites.HouseF) &&
                Bik.GetNonNull().Equals(yRequisites.Bik) &&
                BankName.GetNonNull().Equals(yRequisites.BankName) &&
                CorrAccaunt.GetNonNull().Equals(yRequisites.CorrAccaunt) &&
                Accaunt.GetNonNull().Equals(yRequisites.Accaunt) &&
                PaspCod.GetNonNull().Equals(yRequisites.PaspCod) &&
                PaspNum.GetNonNull().Equals(yRequisites.PaspNum) &&
                PaspWho.GetNonNull().Equals(yRequisites.PaspWho) &&
                PaspDate.Equals(yRequisites.PaspDate) &&
                IsIp == yRequisites.IsIp &&
                string.Equals(Name, yRequisites.Name) &&
                string.Equals(SurName, yRequisites.SurName) &&
                string.Equals(Patron, yRequisites.Patron) &&
                string.Equals(Plate, yRequisites.Plate) &&
                string.Equals(Email, yRequisites.Email) &&
                Type == yRequisites.Type)
                return true;
            return false;
        }

        public bool AddressEquals()
        {
            // Compares the legal address with the factual one within this record only, part by
            // part with string equality. Only the legal side goes through GetNonNull. For example,
            // a null HouseF gives false whatever House holds.
            return ZipCode.GetNonNull().Equals(ZipCodeF) &&
                Region.GetNonNull().Equals(RegionF) &&
                Town.GetNonNull().Equals(TownF) &&
                Street.GetNonNull().Equals(StreetF) &&
                House.GetNonNull().Equals(HouseF);
        }

        /// <summary>
        /// Overwrites only Bik, BankName, CorrAccaunt and Accaunt from the given BankDetails, each
        /// through GetNonNull, and leaves every other field as it was.
        /// </summary>
        public void SetBank(BankDetails bank)
        {
            Bik = bank.Bik.GetNonNull();
            BankName = bank.Name.GetNonNull();
            CorrAccaunt = bank.CorrAccaunt.GetNonNull();
            Accaunt = bank.Accaunt.GetNonNull();
        }
    }
}
