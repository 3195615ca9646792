using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Quaratra.Model.DataBaseTables;
using Quaratra.Model.Zernovoz;
using Quaratra.Tools;
using ServiceStack.OrmLite;

namespace Quaratra.Model
{
    /// <summary>The contact types of AppSettings "ContactTypes"; a requisites' Type is the 1-based position.</summary>
    public class ContactTypes
    {
        private readonly List<ContactType> _types = Functions.GetContactTypes();

        public string this[int index] => index >= 0 && index < _types.Count ? _types[index].Name : "";

        public int GetIndex(string name) => _types.FindIndex(t => t.Name == name) + 1;
    }

    /// <summary>The legal forms of table lrgal_forms.</summary>
    public class LegalForms
    {
        private readonly List<LegalForm> _forms = new QuaratraRepository().GetLegalForms();

        public int GetLegalForm(string name) => _forms.FirstOrDefault(f => f.FullName == name || f.ShortName == name)?.Id ?? 0;

        public LegalForm GetLegalForm(int id) => _forms.FirstOrDefault(f => f.Id == id) ?? new LegalForm { Id = id, ShortName = "", FullName = "" };
    }

    /// <summary>The bits of clients_sign_steps.Step.</summary>
    public static class DataBaseStep
    {
        public enum Step { GetPass, GetReg, GetSnils, ObmetoBill, ObmetoBillPayed, Diadoc, DiadocSend, ObmetoSend, ObmetoGet, Contract }
    }

    /// <summary>The client's documents: the image_type of a scan and its bit in client_requisites.document_scan.</summary>
    public static class DataBaseDocument
    {
        public enum DocumentType { Inn = 1, Ogrn, Snils, Pas, Reg, Contract, Query, Bank }
    }

    /// <summary>
    /// The telematics subsystem's view of the CRM's clients: its database (connection string
    /// "Zernovoz") keeps in quaratra_users the CRM client id and status of each of its users, found
    /// by login = the client's phone.
    /// </summary>
    public class GlonassRepository
    {
        public Task SaveUserAsync(string phone, int clientId, int status)
        {
            return Task.Run(() =>
            {
                var cs = ConfigurationManager.ConnectionStrings["Zernovoz"].ConnectionString;
                using (var db = new OrmLiteConnectionFactory(cs, MySqlDialect.Provider).OpenDbConnection())
                {
                    var user = db.Select<ZernovozUser>(u => u.Login == phone).FirstOrDefault();
                    if (user == null) return;
                    var link = db.Select<QuaratraUser>(q => q.UserId == user.Id).FirstOrDefault() ?? new QuaratraUser { UserId = (int)user.Id };
                    link.QuaratraId = clientId;
                    link.Status = status;
                    db.Save(link, false);
                }
            });
        }
    }
}
