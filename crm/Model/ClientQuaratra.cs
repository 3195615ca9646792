/*
 * Holds one client's editable card data and the small value types cut out of its requisites.
 * ClientQuaratra's copy constructor builds a second instance whose parts are new objects, and its
 * Equals compares those parts, so a copy taken on load can later be set against the edited card to
 * see whether anything needs saving. Address and BankDetails read the legal or fact address and
 * the bank fields out of a Requisites row, so each can be edited on its own.
 */
using System.Collections.Generic;
using System.Linq;
using Quaratra.Model.DataBaseTables;

namespace Quaratra.Model
{
    /// <summary>
    /// One client as the card shows it: the clients row with its requisites, comments, contract
    /// and sign steps.
    /// </summary>
    public class ClientQuaratra
    {
        public Clients Client { get; set; } = new Clients();
        public Requisites Requisites { get; set; } = new Requisites();
        public List<Comment> Comments { get; set; } = new List<Comment>();
        public Contract Contract { get; set; } = new Contract();
        public ClientsSignSteps SignSteps { get; set; } = new ClientsSignSteps();

        public ClientQuaratra() { }

        public ClientQuaratra(ClientQuaratra c)
        {
            // Each part is built through its own copy constructor. Comments gets a new list
            // holding the same elements, so adding or removing comments on the copy leaves the
            // source's list unchanged.
            Client = new Clients(c.Client);
            Requisites = new Requisites(c.Requisites);
            Comments = c.Comments.ToList();
            Contract = new Contract(c.Contract);
            SignSteps = new ClientsSignSteps(c.SignSteps);
        }

        /// <summary>The saved parts are equal (comments are saved on their own).</summary>
        public bool Equals(ClientQuaratra c)
        {
            return Client.Equals(c.Client) && Requisites.Equals(c.Requisites) && Contract.Equals(c.Contract) && SignSteps.Equals(c.SignSteps);
        }
    }

    public class Address
    {
        public string ZipCode { get; set; }
        public string Region { get; set; }
        public string Town { get; set; }
        public string Street { get; set; }
        public string House { get; set; }

        public Address() { }

        /// <summary>The legal (true) or the fact (false) address of the requisites.</summary>
        public Address(Requisites r, bool legal)
        {
            // Each field takes the plain Requisites property for a legal address and the
            // F-suffixed one otherwise: legal false gives ZipCode = r.ZipCodeF, Town = r.TownF,
            // and so on.
            ZipCode = legal ? r.ZipCode : r.ZipCodeF;
            Region = legal ? r.Region : r.RegionF;
            Town = legal ? r.Town : r.TownF;
            Street = legal ? r.Street : r.StreetF;
            House = legal ? r.House : r.HouseF;
        }

        public override bool Equals(object obj)
        {
            return obj is Address a && ZipCode == a.ZipCode && Region == a.Region && Town == a.Town && Street == a.Street && House == a.House;
        }

        /// <summary>
        /// Null parts join as empty text, so an address with every field null hashes like "".
        /// Addresses that Equals finds equal always join to the same string and therefore hash
        /// alike.
        /// </summary>
        public override int GetHashCode() => (ZipCode + Region + Town + Street + House).GetHashCode();
    }

    public class BankDetails
    {
        public string Bik { get; set; }
        public string Name { get; set; }
        public string CorrAccaunt { get; set; }
        public string Accaunt { get; set; }

        public BankDetails() { }

        public BankDetails(Requisites r)
        {
            Bik = r.Bik;
            // Name comes from the requisites' BankName, while the other three fields keep their
            // names.
            Name = r.BankName;
            CorrAccaunt = r.CorrAccaunt;
            Accaunt = r.Accaunt;
        }
    }
}
