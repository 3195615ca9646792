/*
 * Reads and writes the application's MySQL database through ServiceStack OrmLite: new contacts,
 * clients, requisites, contracts, sign steps, users, comments, images, plans, invoices, drivers
 * and transports. The only state is one connection factory built in the constructor. Each method
 * that touches the database opens its own connection from that factory and disposes it before
 * returning. Most Task-returning methods wrap synchronous OrmLite calls in Task.Run. Many writers
 * first look up an existing row by a natural key (phone, client id, user name, begin date, image
 * type) and copy its Id, so that Save updates that row instead of inserting a new one. Failures
 * are reported differently per method: as the returned exception message, as null or an empty
 * object, or as a WPF message box.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Quaratra.Model.DataBaseTables;
using Quaratra.Tools;
using ServiceStack;
using ServiceStack.OrmLite;

namespace Quaratra.Model
{
    /// <summary>
    /// Repository over the database tables; instances hold no per-call data, so one instance can
    /// serve any number of calls.
    /// </summary>
    public class QuaratraRepository
    {
        /// <summary>
        /// Shared by every method; each call opens a fresh connection from it inside a using block.
        /// </summary>
        private readonly OrmLiteConnectionFactory _connectionFactory;

        public QuaratraRepository()
        {
            // Reads the "CrmQuaratra" connection string from the application config; ToString on a
            // missing entry throws, so the repository cannot be constructed without it.
            var cs = ConfigurationManager.ConnectionStrings["CrmQuaratra"].ToString();
            // OrmLite is told to generate MySQL-dialect SQL for every query built from this
            // factory.
            _connectionFactory = new OrmLiteConnectionFactory(cs, MySqlDialect.Provider);
        }

        #region Level0
        /// <summary>
        /// Status 5 acts as "no filter": the condition status == 5 is true for every row, so
        /// GetNewContactsAsync() returns all contacts, while GetNewContactsAsync(2) returns only
        /// rows with Status 2.
        /// </summary>
        public Task<List<NewContactTable>> GetNewContactsAsync(int status = 5)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    var exp = db.From<NewContactTable>().Where(x => x.Status == status || status == 5);
                    return db.Select(exp);
                }
            });
        }
        #endregion

        #region Level1

        /// <summary>
        /// Builds one OR chain of ClientId equalities, e.g. ids {3, 8} gives ClientId = 3 OR
        /// ClientId = 8; with no ids no condition is added and the select has no WHERE clause.
        /// </summary>
        internal Task<List<Transports>> LoadCarsAsync(IEnumerable<int> ids)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    var exp = db.From<Transports>();
                    foreach (var id in ids)
                    {
                        // The first Or on an expression with no WHERE yet simply starts the WHERE
                        // clause, so no seed condition is needed.
                        exp.Or(x => x.ClientId == id);
                    }
                    return db.Select(exp);
                }
            });
        }

        /// <summary>
        /// Same OR-chain pattern as LoadCarsAsync, applied to contracts.
        /// </summary>
        internal Task<List<Contract>> GetContractAsync(IEnumerable<int> ids)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    var exp = db.From<Contract>();

                    foreach (var id in ids)
                    {
                        exp.Or(x => x.ClientId == id);
                    }
                    return db.Select(exp);
                }
            });
        }


        /// <summary>
        /// For each client id it marks the contract signed, then records the signing in that
        /// client's ClientsSignSteps row, creating one if it is missing.
        /// </summary>
        internal Task SetSignContract(IEnumerable<int> ids)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    foreach (var id in ids)
                    {
                        // UpdateOnly writes just the Type column, setting it to 1 on every
                        // contract row of this client; other contract fields are left unchanged.
                        db.UpdateOnly(new Contract { Type = 1 }, p => p.Type, w => w.ClientId == id);
                        // Reads the existing steps row so the bit is added to the current Step
                        // value rather than replacing it.
                        var st = db.Select<ClientsSignSteps>(x => x.ClientId == id).FirstOrDefault();
                        if (st == null)
                            st = new ClientsSignSteps { ClientId = id };
                        // Date9 receives today's date at the same moment bit 9 is set; GetLevel0
                        // later selects clients by this date.
                        st.Date9 = DateTime.Today;
                        // SetBit from Quaratra.Tools is applied to bit 9 of Step; the row is saved
                        // directly, without the telematics update that Save(ClientsSignSteps)
                        // performs.
                        st.Step = st.Step.SetBit(9, true);
                        // Save inserts when st was created above and updates when it came from the
                        // database; false means referenced objects are not saved with it.
                        db.Save(st, false);
                    }
                }
                
            });
        }

        /// <summary>
        /// Stamps today's date as DateSend on the contracts of each listed client; the contract
        /// filters in GetClientsAsync test this date.
        /// </summary>
        internal Task SetSendContractAsync(IEnumerable<int> ids)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    foreach (var id in ids)
                    {
                        // Only the DateSend column is written, so a repeated call moves the date
                        // to the day of the latest call.
                        db.UpdateOnly(new Contract { DateSend = DateTime.Today }, p => p.DateSend, w => w.ClientId == id);
                    }
                }
            });

        }


        /// <summary>
        /// Stamps today's date as DateReceived on the contracts of the listed clients, again
        /// writing only that column.
        /// </summary>
        internal Task SetReceivedContractAsync(IEnumerable<int> ids)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    foreach (var id in ids)
                    {
                        db.UpdateOnly(new Contract { DateReceived = DateTime.Today }, p => p.DateReceived, w => w.ClientId == id);
                    }
                }
            });
        }


        #endregion

        #region Level2

        /// <summary>
        /// Loads sign-step rows for the listed client ids with the same OR chain; an empty list
        /// adds no filter.
        /// </summary>
        internal Task<List<ClientsSignSteps>> GetStepsAsync(IEnumerable<int> ids)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    var exp = db.From<ClientsSignSteps>();
                    foreach (var id in ids)
                    {
                        exp.Or(x => x.ClientId == id);
                    }
                    return db.Select(exp);
                }
            });
        }

        /// <summary>
        /// Loads requisites for the listed client ids with the same OR chain; an empty list adds no
        /// filter.
        /// </summary>
        internal Task<List<Requisites>> GetRequisitesAsync(IEnumerable<int> ids)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    var exp = db.From<Requisites>();
                    foreach (var id in ids)
                    {
                        exp.Or(x => x.ClientId == id);
                    }
                    return db.Select(exp);
                }
            });
        }

        #endregion

        /// <summary>
        /// Saves a new or edited contact and returns its Id.
        /// </summary>
        public Task<int> SaveNewContactAsync(NewContactTable contact)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    // When contact.Id is already set, Save updates that row; otherwise it inserts.
                    db.Save(contact, false);
                    // If Id is still 0 after saving, the contact is found again by phone; Contains
                    // means a stored phone that merely includes the given digits also matches, and
                    // First throws when nothing matches.
                    return contact.Id > 0 ? contact.Id : db.Select<NewContactTable>().First(x => x.Phone.Contains(contact.Phone)).Id;
                }
            });
        }

        /// <summary>
        /// Sets Status of contact row index to v; status 0 also clears the User column to 0, so the
        /// contact is no longer tied to any user.
        /// </summary>
        internal Task SetContactStatusAsync(int index, int v)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.UpdateOnly(new NewContactTable { Status = v },p => p.Status,w=>w.Id==index);
                    if (v == 0)
                    {
                        db.UpdateOnly(new NewContactTable() { User = 0}, p => p.User, w => w.Id == index);
                    }
                }
            });
        }

        /// <summary>
        /// Returns the user only when the stored Password string equals password exactly. Any
        /// failure gives null, including an unknown non-admin login, where GetUsers returns null
        /// and reading Password throws.
        /// </summary>
        public Users CheckLogin(string login, string password)
        {
            try
            {
                var u = GetUsers(login);
                return (u.Password == password)? u : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Finds requisites by an exact match on name parts, plate or email, and falls back to
        /// treating the text as a client phone number.
        /// </summary>
        public List<Requisites> GetContacts(string text)
        {
            try
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    // Plain == comparisons become SQL equality, so partial names do not match
                    // here, unlike the Contains used in SearchRequisites.
                    var exp = db.From<Requisites>().Where(c => c.Name == text 
                                                    || c.SurName == text 
                                                    || c.Patron == text 
                                                    || c.Plate == text
                                                    || c.Email == text);
                    var result = db.Select(exp).ToList();

                    // The phone fallback runs only when the field search found nothing;
                    // GetClientId returns 0 for an unknown phone, and then the empty list is
                    // returned.
                    if (result.Count == 0)
                    {
                        var id = GetClientId(text);
                        if (id > 0)
                        {
                            exp = db.From<Requisites>().Where(c => c.ClientId == id);
                            result = db.Select(exp).ToList();
                        }
                    }
                    return result;
                }
            }
            catch
            {
                // Any database or mapping error yields null rather than an empty list, so callers
                // must check for null.
                return null;
            }
        }

        /// <summary>
        /// Saves a full client in a fixed order: the client row, then requisites, then sign steps.
        /// It stops at the first failing step and returns its message; an empty string means all
        /// three were saved.
        /// </summary>
        public string SaveClient(ClientQuaratra client)
        {
            try
            {
                // Matching by phone turns a save for a known phone into an update of that client
                // row instead of a second insert.
                var id = GetClientId(client.Client.Phone);
                if (id != 0)
                {
                    client.Client.Id = id;
                }
                var result = WorkClientTable(client.Client);
                if (!result.IsNullOrEmpty())
                {
                    return result;
                }
                // The id is read again after saving because a newly inserted client only gets its
                // Id in the database; the requisites and steps need that id as ClientId.
                id = GetClientId(client.Client.Phone);
                client.Requisites.ClientId = id;
                result = WorkRequisitesTable(client);
                if (!result.IsNullOrEmpty())
                {
                    return result;
                }
                // The steps are saved through Save(ClientsSignSteps), which also pushes the client
                // state to GlonassRepository.
                client.SignSteps.ClientId = id;
                result = WorkStepsTable(client);
                if (!result.IsNullOrEmpty())
                {
                    return result;
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Always returns an empty string; an exception from Save(ClientsSignSteps) reaches the
        /// catch in SaveClient instead.
        /// </summary>
        private string WorkStepsTable(ClientQuaratra client)
        {
            Save(client.SignSteps);
            return "";
        }

        /// <summary>
        /// Builds an OR chain over client Ids; an empty list adds no filter and returns every
        /// client.
        /// </summary>
        internal List<Clients> GetClientsByIds(List<int> ids)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp= db.From<Clients>();
                foreach (var i in ids)
                {
                    exp.Or(x => x.Id == i);
                }

                return db.Select(exp).ToList();
            }
        }

        /// <summary>
        /// Saves the requisites as a copy built by the Requisites copy constructor, reusing the Id
        /// of the client's existing requisites row so that Save updates it.
        /// </summary>
        private string WorkRequisitesTable(ClientQuaratra client)
        {
            try
            {
                var id = GetRequisitesId(client.Requisites.ClientId);
                var r = new Requisites(client.Requisites);
                if (id > 0)
                {
                    r.Id = id;
                }
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.Save(r, false);
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Returns the Id of the first requisites row of the client, or 0 when there is none; a
        /// client is expected to have at most one such row.
        /// </summary>
        private int GetRequisitesId(int clientId)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Requisites>().Where(r => r.ClientId == clientId);
                var l = db.Select(exp).ToList();
                if (l.Count == 0)
                {
                    return 0;
                }
                return l.First().Id;
            }
        }

        /// <summary>
        /// Inner join from Clients to Requisites on ClientId, filtered by INN; returns the first
        /// client Id or 0.
        /// </summary>
        private int GetClientIdByInn(string clientInn)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>().Join<Requisites>((x, y) => x.Id == y.ClientId).Where<Requisites>(r => r.Inn == clientInn);
                var l = db.Select(exp);
                return l.Count == 0 ? 0 : l.First().Id;
            }
        }

        /// <summary>
        /// Returns the clients whose requisites have exactly this INN. The join is an inner join,
        /// so clients without requisites never appear.
        /// </summary>
        public List<Clients> SearchClientByInn(string text)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.Join<Requisites>((x, y) => x.Id == y.ClientId);
                exp.Where<Requisites>(r => r.Inn == text);
                return db.Select(exp).ToList();
            }

        }

        /// <summary>
        /// FirmFullName is a substring match (Contains becomes SQL LIKE); the other registration
        /// codes must match exactly.
        /// </summary>
        public List<Requisites> SearchRequisites(string text)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Requisites>().Where(r => r.FirmFullName.Contains(text)
                                                           || r.Ogrn == text
                                                           || r.Kpp == text
                                                           || r.Oktmo == text
                                                           || r.Okato == text
                                                           || r.Bik == text);

                return db.Select(exp).ToList();
            }

        }

        /// <summary>
        /// Builds display names mapped to client ids, or returns null for an empty id list.
        /// Example: ChifName "A B C" with SurName A, Name B, Patron C adds no contact part; with a
        /// contract of Id 7 the name gets the contract suffix with number 7.
        /// </summary>
        public Dictionary<string, int> GetClients(List<int> ids)
        {
            if (ids.Count == 0)
            {
                return null;
            }
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Requisites>().Where(c => ids.Contains(c.ClientId));
                var result = db.Select(exp).ToList();
                // The early return above keeps ids non-empty, as GetContracts reads ids[0].
                var contracts= GetContracts(ids);

                var d = new Dictionary<string, int>();
                foreach (var r in result)
                {
                    try
                    {
                        // When a client has several contracts, the first one returned is used; a
                        // client without a contract gets no contract suffix.
                        var cId = contracts.FirstOrDefault(x => x.ClientId == r.ClientId)?.Id;
                        // The contact's full name is appended in brackets only when it differs
                        // from ChifName, so a director who is also the contact is shown once.
                        var nam = r.ChifName + (r.ChifName.Equals(r.SurName + " " + r.Name + " " + r.Patron)
                                      ? ""
                                      : $" (контакт {r.SurName + " " + r.Name + " " + r.Patron})") + (cId.HasValue? "; Договор № " +cId: "") ;

                        // Add throws on a repeated display name, and a null ChifName throws above;
                        // the empty catch skips such rows, so the first client with a given name
                        // keeps it.
                        d.Add(nam, r.ClientId);
                    }
                    catch
                    {
                        ;
                    }
                }
                
                return d;
            }
        }

        /// <summary>
        /// Maps each client id to {FirmFullName, Inn}, or returns null for an empty list. Add
        /// throws if a client has two requisites rows, and the exception reaches the caller.
        /// </summary>
        public Dictionary<int,string[]> GetClientsList(List<int> ids)
        {
            if (ids.Count == 0)
            {
                return null;
            }
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Requisites>().Where(c => ids.Contains(c.ClientId));
                var result = db.Select(exp).ToList();

                var d = new Dictionary<int, string[]>();
                foreach (var r in result)
                {
                    var s = new[] {r.FirmFullName, r.Inn};
                    d.Add(r.ClientId, s);
                }
                return d;
            }
        }

        /// <summary>
        /// Deletes the client row and then saves a ClientsDel copy of it, with the old Id kept in
        /// RealId. Returns "Ok" or the exception message.
        /// </summary>
        internal Task<string> RemoveClientAsync(int index)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var db = _connectionFactory.OpenDbConnection())
                    {
                        // First throws when no client has this Id, and the catch below turns that
                        // into the returned message.
                        var result = db.Select<Clients>().First(x => x.Id == index);
                        if (result == null)
                        {
                            return "Такой клиент не найден в базе данных";
                        }
                        db.Delete<Clients>(x => x.Id == index);

                        var c=new ClientsDel()
                              {
                                  RealId=result.Id,
                                  Status = result.Status,
                                  LegalForm = result.LegalForm,
                                  IsContract = result.IsContract,
                                  Phone=result.Phone,
                                  DateCreate = result.DateCreate
                              };
                        db.Save(c, false);
                        return "Ok";
                    }
                }
                catch(Exception e)
                {
                    return e.Message;
                }
            });
        }

        /// <summary>
        /// Starts the WHERE clause with ids[0] and ORs in the rest, so the list must hold at least
        /// one id; an empty list throws.
        /// </summary>
        private List<Contract> GetContracts(List<int> ids)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp= db.From<Contract>().Where(c => c.ClientId == ids[0]);
                if (ids.Count > 1)
                {
                    for(var i = 1; i < ids.Count; i++)
                    {
                        exp.Or(c => c.ClientId == ids[i]);
                    }
                }
                return db.Select(exp);
            }
        }

        /// <summary>
        /// Exact phone match; returns the first client's Id or 0 when no client has this phone.
        /// </summary>
        public int GetClientId(string phone)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>().Where(c => c.Phone == phone);
                var l = db.Select(exp).ToList();
                return l.FirstOrDefault()?.Id??0; 
            }
        }

        /// <summary>
        /// Saves the client row (insert or update by Id) and returns "" on success or the exception
        /// message.
        /// </summary>
        private string WorkClientTable(Clients client)
        {
            try
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.Save(client, false);
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Reuses the Id of an existing user with the same Name, so saving a known login updates it
        /// rather than inserting a duplicate.
        /// </summary>
        public string Save(Users user)
        {
            try
            {
                var l = GetUsers(user.Name);
                if (l != null)
                {
                    user.Id = l.Id;
                }
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.Save(user, false);
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }


        public List<string> GetAllUsers()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                // Loads every user row and keeps only the names.
                return db.Select<Users>().ToList().Select(u => u.Name).ToList();
            }
        }

        public Task<Dictionary<int, string>> GetUserNamesAsync()
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    // Keys the map by user Id, for looking up a user name from an Id stored in
                    // other rows.
                    return db.Select<Users>().ToList().ToDictionary(x => x.Id, y => y.Name);
                }
            });
        }

        /// <summary>
        /// Returns the first user with this name, or null. For "admin" with no row in the table it
        /// returns an in-memory admin user that is never saved.
        /// </summary>
        public Users GetUsers(string user)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Users>().Where(u => u.Name == user);
                var l = db.Select(exp).ToList();
                var u = l.FirstOrDefault();
                if (u == null && user == "admin")
                {
                    // The fallback admin's Password is the result of Functions.CalculateMD5Hash on
                    // the AdminPassword app setting, so CheckLogin must be given a password in
                    // that same form to match it.
                    u = new Users { Name = "admin", Password = Functions.CalculateMD5Hash(ConfigurationManager.AppSettings["AdminPassword"]), IsAdmin = true };
                }
                return u;
            }
        }

        /// <summary>
        /// Deletes every user row with this login; no match is not an error, and "" is returned.
        /// </summary>
        public string DeleteUser(string userLogin)
        {
            try
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.Delete<Users>(u => u.Name == userLogin);
                }

                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }


        /// <summary>
        /// Writes the current time into LastDate through a full-row update; GetCurrentUser relies
        /// on this value. Errors are ignored.
        /// </summary>
        public void SetLoginTime(Users user)
        {
            try
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    user.LastDate = DateTime.Now;
                    db.Update(user);
                }
            }
            catch {;}
        }

        /// <summary>
        /// Returns the first requisites row of the client, or null when it has none.
        /// </summary>
        public Task<Requisites> GetRequisitesAsync(int clientId)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    var exp = db.From<Requisites>().Where(r => r.ClientId == clientId);
                    return db.Select(exp).ToList().FirstOrDefault();
                }
            });
        }

        public List<ContactType> GetContactTypes()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                return db.Select<ContactType>().ToList();
            }
        }
       
        public List<LegalForm> GetLegalForms()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                // Returns every legal form row, with no filter.
                return db.Select<LegalForm>();
            }
        }

        /// <summary>
        /// Loads the whole Clients table without paging.
        /// </summary>
        public List<Clients> GetClients()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                return db.Select<Clients>().ToList();
            }
        }

        /// <summary>
        /// Returns null when no client has this Id.
        /// </summary>
        public Clients GetClient(int index)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>().Where(c => c.Id == index);
                return db.Select(exp).ToList().FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns all comment rows of the client, with no filter on IsDeleted.
        /// </summary>
        public List<Comment> GetComments(int clientId)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Comment>().Where(c => c.ClientId==clientId);
                return db.Select(exp).ToList();
            }
        }

        public Users GetUser(int userId)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Users>().Where(u => u.Id == userId);
                return db.Select(exp).ToList().FirstOrDefault();
            }
        }

        /// <summary>
        /// Deletes the row outright.
        /// </summary>
        public void DeleteComment(int commentId)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                db.Delete<Comment>(c => c.Id == commentId);
            }
        }

        /// <summary>
        /// Insert or update by Id; a failure is shown in a message box and not rethrown.
        /// </summary>
        public void SaveComment(Comment comment)
        {
            try
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.Save(comment, false);
                }
            }
            catch (Exception err)
            {
                MessageBox.Show("Возникла ошибка при обращении к базе данных: \n" + err.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Treats the user with the latest LastDate, set by SetLoginTime, as the current one; an
        /// empty Users table makes Max or First throw.
        /// </summary>
        public int GetCurrentUser()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Users>();
                var l = db.Select(exp).ToList();
                var dLogin = l.Max(r => r.LastDate);

                return l.First(r => r.LastDate == dLogin).Id;
            }
        }

        /// <summary>
        /// Pages clients newest first. Filter "0-0" means no contract filter; otherwise the first
        /// character picks a contract state. page is zero-based: page 2 with pageSize 20 skips 40
        /// rows and returns rows 41 to 60.
        /// </summary>
        public Task<List<Clients>> GetClientsAsync(int page, int pageSize, string filter)
        {
            return Task.Run(() =>
                                {
                                    using (var db = _connectionFactory.OpenDbConnection())
                                    {
                                        var exp = db.From<Clients>().OrderByDescending(c => c.Id);

                                        // filter must be non-null and non-empty, because its first
                                        // character is read.
                                        if (!filter.Equals("0-0"))
                                        {
                                            // An inner join, so any filter other than "0-0" keeps
                                            // only clients that have a contract, even when its
                                            // first character is not 1, 2 or 3.
                                            exp.Join<Contract>((x, y) => x.Id == y.ClientId);
                                            switch (filter[0])
                                            {
                                                case '1':
                                                    // '1' keeps contracts not yet sent, '2' those sent
                                                    // but not received, '3' those sent and received; all
                                                    // three also require Type below 0.
                                                    exp.Where<Contract>(t => t.DateSend == null && t.Type<0);
                                                    break;
                                                case '2':
                                                    exp.Where<Contract>(t => t.DateSend != null && t.DateReceived == null && t.Type < 0);
                                                    break;
                                                case '3':
                                                    exp.Where<Contract>(t => t.DateSend != null && t.DateReceived != null && t.Type < 0);
                                                    break;
                                            }
                                        }

                                        exp.Skip(page * pageSize);
                                        exp.Take(pageSize);
                                        return db.Select(exp);
                                        
                                    }
                                });
        }

        /// <summary>
        /// Returns a list holding the client with this Id, or an empty list.
        /// </summary>
        internal Task<List<Clients>> GetClientsAsync(int clientId)
        {
            return Task.Run(() =>
                                {
                                    using (var db = _connectionFactory.OpenDbConnection())
                                    {
                                        var exp = db.From<Clients>().Where(x => x.Id == clientId);
                                        var l = db.Select(exp);
                                        return l;
                                    }
                                });
        }

        /// <summary>
        /// Pages clients whose requisites have an empty or null Plate, newest first. Because of the
        /// left join, clients with no requisites row at all also get a null Plate and are included.
        /// </summary>
        internal List<Clients> GetNonPlate(int page, int pageSize)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, Requisites>((x, y) => x.Id == y.ClientId);
                exp.And<Requisites>(cn => cn.Plate == ""|| cn.Plate==null);
                exp.OrderByDescending(c => c.Id);
                exp.Skip(page * pageSize);
                exp.Take(pageSize);
                return db.Select(exp).ToList();
            }
        }

        /// <summary>
        /// Counts with the same join and condition as GetNonPlate, so it can be used as that
        /// method's page total.
        /// </summary>
        internal int GetNonPlateCount()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, Requisites>((x, y) => x.Id == y.ClientId);
                exp.And<Requisites>(cn => cn.Plate == "" || cn.Plate == null);
                return (int)db.Count(exp);
                
            }
        }


        /// <summary>
        /// Pages clients whose requisites Plate equals one of onTerminal. An empty list adds no
        /// condition and pages through every client.
        /// </summary>
        internal List<Clients> GetClients(int page, int pageSize, List<string> onTerminal)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, Requisites>((x, y) => x.Id == y.ClientId);
                // Each plate adds an OR condition on the joined Requisites table; an Or on an
                // expression with no WHERE yet starts the clause.
                foreach (string plate in onTerminal)
                     exp.Or<Requisites>(c=>c.Plate==plate);
                exp.OrderByDescending(c => c.Id);
                exp.Skip(page * pageSize);
                exp.Take(pageSize);
                return db.Select(exp).ToList();

            }
        }

        /// <summary>
        /// Step in 64..127 means bit 6 is the highest set bit; e.g. 67 (64+2+1) passes, while 128
        /// and above fail.
        /// </summary>
        internal List<Clients> GetClientsStep1(int page, int pageSize)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, ClientsSignSteps>((x, y) => x.Id == y.ClientId);
                exp.Or<ClientsSignSteps>(c => c.Step > 63 && c.Step < 128);
                exp.OrderByDescending(c => c.Id);
                exp.Skip(page * pageSize);
                exp.Take(pageSize);
                var l = db.Select(exp).ToList();
                return l;

            }
        }

        /// <summary>
        /// Counts the same Step range as GetClientsStep1; the ordering has no effect on the count.
        /// </summary>
        internal int GetClientsStep1Count()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, ClientsSignSteps>((x, y) => x.Id == y.ClientId);
                exp.Or<ClientsSignSteps>(c => c.Step > 63 && c.Step < 128);
                exp.OrderByDescending(c => c.Id);
                return (int)db.Count(exp);

            }
        }

        /// <summary>
        /// Step - 512 in 128..255 means Step in 640..767: bit 9 set, bit 8 clear, bit 7 set; e.g.
        /// 643 passes, 576 does not.
        /// </summary>
        internal List<Clients> GetClientsStep3(int page, int pageSize)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, ClientsSignSteps>((x, y) => x.Id == y.ClientId);
                exp.Or<ClientsSignSteps>(c => c.Step - 512 >= 128 && c.Step - 512 < 256);
                exp.OrderByDescending(c => c.Id);
                exp.Skip(page * pageSize);
                exp.Take(pageSize);
                var l = db.Select(exp).ToList();
                return l;

            }
        }

        /// <summary>
        /// Step - 512 in 64..127 means Step in 576..639: bit 9 set, bits 8 and 7 clear, bit 6 set.
        /// </summary>
        internal List<Clients> GetClientsStep2(int page, int pageSize)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, ClientsSignSteps>((x, y) => x.Id == y.ClientId);
                exp.Or<ClientsSignSteps>(c => c.Step - 512 >= 64 && c.Step - 512 < 128);
                exp.OrderByDescending(c => c.Id);
                exp.Skip(page * pageSize);
                exp.Take(pageSize);
                var l = db.Select(exp).ToList();
                return l;

            }
        }

        /// <summary>
        /// Counts clients whose Step is below 576 (Step - 512 &lt; 64).
        /// </summary>
        internal int GetClientsStep2Count()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, ClientsSignSteps>((x, y) => x.Id == y.ClientId);
                exp.Or<ClientsSignSteps>(c => c.Step - 512 < 64);
                exp.OrderByDescending(c => c.Id);
                return (int)db.Count(exp);

            }
        }

        /// <summary>
        /// 1023 is 2^10 - 1, so this keeps only clients whose Step has all of bits 0 to 9 set and
        /// no higher bit.
        /// </summary>
        internal List<Clients> GetClientsStepAll(int page, int pageSize)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, ClientsSignSteps>((x, y) => x.Id == y.ClientId);
                exp.Or<ClientsSignSteps>(c => c.Step==1023);
                exp.OrderByDescending(c => c.Id);
                exp.Skip(page * pageSize);
                exp.Take(pageSize);
                var l = db.Select(exp).ToList();
                return l;

            }
        }

        /// <summary>
        /// Counts the same Step == 1023 condition as GetClientsStepAll.
        /// </summary>
        internal int GetClientsStepAllCount()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, ClientsSignSteps>((x, y) => x.Id == y.ClientId);
                exp.Or<ClientsSignSteps>(c => c.Step == 1023);
                exp.OrderByDescending(c => c.Id);
                return (int)db.Count(exp);

            }
        }

        /// <summary>
        /// Total number of client rows; the ordering has no effect on the count.
        /// </summary>
        public int GetClientsCount()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>().OrderByDescending(c => c.Id);
                return (int)db.Count(exp);
            }
        }

        /// <summary>
        /// Loads all contracts and filters in memory; returns the first one of the client or null.
        /// </summary>
        public Contract GetContract(int clientId)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                return
                    db.Select<Contract>().Where(c => c.ClientId == clientId).ToList().FirstOrDefault();
            }
        }

        /// <summary>
        /// Loads all users and filters in memory by exact name; unlike GetUsers it has no admin
        /// fallback.
        /// </summary>
        internal Users GetUser(string user)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                return
                    db.Select<Users>().FirstOrDefault(u => u.Name == user);
            }
        }

        /// <summary>
        /// Assembles one client with its requisites, contract, sign steps and comments from a
        /// single multi-table left join. Returns an empty ClientQuaratra when the client is missing
        /// or on any error.
        /// </summary>
        public ClientQuaratra GetClientQuaratra(int clientId)
        {
            try
            {
                Console.WriteLine(clientId);
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    var exp = db.From<Clients>();
                    exp.LeftJoin<Clients, Requisites>((x, y) => x.Id == y.ClientId);
                    // The join yields one row per comment (and per extra contract or steps row),
                    // so the client parts repeat across rows and only the first row is used for
                    // them.
                    exp.LeftJoin<Clients, Comment>((x, y) => x.Id == y.ClientId);
                    exp.LeftJoin<Clients, Contract>((x, y) => x.Id == y.ClientId);
                    exp.LeftJoin<Clients, ClientsSignSteps>((x, y) => x.Id == y.ClientId);

                    exp.Where(c => c.Id == clientId);

                    // SelectMulti maps each joined row into a tuple; Item1 is the client and Item3
                    // the comment.
                    var result = db.SelectMulti<Clients, Requisites, Comment, Contract, ClientsSignSteps>(exp);
                    var t = result.FirstOrDefault();


                    if (t == null)
                        return new ClientQuaratra();

                    var client = new ClientQuaratra
                                 {
                                     Client = t.Item1,
                                     Requisites = t.Item2,
                                     Contract=t.Item4,
                                     Comments = new List<Comment>(),
                                     SignSteps = t.Item5
                                 };

                    // A missing ChifPhone is filled from the client's own phone.
                    if (client.Requisites.ChifPhone.IsNullOrEmpty())
                        client.Requisites.ChifPhone = client.Client.Phone;

                    // Comments are added once per distinct Id; a comment part with Id 0, meaning
                    // no comment was joined, is skipped.
                    foreach (var c in result)
                        if (client.Comments.Count(ml => ml.Id == c.Item3.Id) == 0 && c.Item3.Id > 0)
                            client.Comments.Add(new Comment
                                                {
                                                    ClientId = clientId,
                                                    DateCreate = c.Item3.DateCreate,
                                                    Id = c.Item3.Id,
                                                    Text = c.Item3.Text.GetNonNull(),
                                                    UserId = c.Item3.UserId,
                                                    IsDeleted = c.Item3.IsDeleted
                                                });
                    return client;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Возникла ошибка при обращении к базе даных:\n" + e.Message, "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return new ClientQuaratra();
            }
        }

        /// <summary>
        /// Loads every requisites row and filters in memory by passport code, returning PaspWho of
        /// the last match, or an empty string when none matches.
        /// </summary>
        public string GetFmsName(string cod)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var l = db.Select<Requisites>().Where(r => r.PaspCod == cod);
                return !l.Any() ? string.Empty : l.Last().PaspWho;
            }
        }

        /// <summary>
        /// Tries image types 0 to 10 one after another for the client and returns those found; a
        /// type with no row or no stored bytes is left out.
        /// </summary>
        public Task<List<ImageStorage>> LoadImagesAsync(int clientId)
        {
            return Task.Run(async () =>
            {
                var imageCache = new List<ImageStorage>();
                for (var index = 0; index < 11; index++)
                {
                    var image =await LoadImageStorageAsync(clientId, index);
                    if (image != null)
                        imageCache.Add(image);
                }

                return imageCache;
            });
        }

        /// <summary>
        /// Counts with the same plate condition as GetClients(page, pageSize, onTerminal); an empty
        /// list counts all clients.
        /// </summary>
        public int GetAllClientsOnTerminal(List<string> onTerminal)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<Clients>();
                exp.LeftJoin<Clients, Requisites>((x, y) => x.Id == y.ClientId);
                foreach (string plate in onTerminal)
                    exp.Or<Requisites>(c => c.Plate == plate);
                return (int) db.Count(exp);
            }
        }

        /// <summary>
        /// Saves the sign steps as an update of the client's existing row if there is one, then
        /// sends a derived state to the telematics subsystem by phone.
        /// </summary>
        public void Save(ClientsSignSteps signSteps)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var l = GetClientSignSteps(signSteps.ClientId);
                // Copying the existing Id (or 0) makes Save update the client's only steps row
                // instead of adding a second one.
                signSteps.Id = l?.Id ?? 0;
                db.Save(signSteps, false);
                //Меняем состояние клиента в подсистеме телематики
                var gr = new GlonassRepository();
                // The state starts at 2, becomes 3 when CheckBit(9) holds and 4 when CheckBit(8)
                // holds; bit 8 is tested last, so it wins when both hold.
                int stat = 2;
                if (signSteps.Step.CheckBit(9))
                   stat = 3;
                if(signSteps.Step.CheckBit(8))
                    stat = 4;
                var phone = db.Select<Clients>().FirstOrDefault(x => x.Id == signSteps.ClientId)?.Phone ?? "";
                // Clients without a phone are saved but not sent to GlonassRepository.
                if (phone == "")
                    return;
                gr.SaveUserAsync(phone, signSteps.ClientId, stat);

            }
        }

        /// <summary>
        /// Loads all sign-step rows and returns the first for the client, or null.
        /// </summary>
        public ClientsSignSteps GetClientSignSteps(int clientId)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                return db.Select<ClientsSignSteps>().FirstOrDefault(cs => cs.ClientId == clientId);
            }
        }

        /// <summary>
        /// Writes the image bytes into the ImageStorage table, reusing the Id of the client's
        /// existing image of the same type. Returns "" or the exception message.
        /// </summary>
        public Task<string> Save1(ImageStorage image)
        {

            return Task.Run(() =>
            {
                try
                {
                    var index = GetIndex(image.ClientId, image.Type);
                    if (index > 0)
                    {
                        image.Id = index;
                    }
                    // DateCreate is reset to now on every save, including updates.
                    image.DateCreate = DateTime.Now;

                    using (var db = _connectionFactory.OpenDbConnection())
                    {
                        db.Save(image, false);
                        return "";
                    }
                }
                catch (Exception e)
                {
                    return e.Message;
                }
            });
        }

        /// <summary>
        /// Stores the bytes through PhotoRepository and records the resulting file name in
        /// ImageStorageV2. An existing record of this client and type keeps its Id and DateCreate
        /// and passes its PhotoName to SaveBytes.
        /// </summary>
        public Task<string> Save(ImageStorage image)
        {
            return Task.Run(async () =>
            {
                var phRepo = new PhotoRepository();
                var imScans = await LoadImageAsyncV2(image.ClientId, image.Type);
                var name = imScans == null ? "" : imScans.PhotoName;
                // For a new image the name passed is empty; the stored record uses the name
                // returned by SaveBytes.
                var realName = await phRepo.SaveBytes(image.Content, name);
                var i = new ImageStorageV2
                        {
                            ClientId = image.ClientId,
                            Type = image.Type,
                            PhotoName = realName,
                            DateCreate = imScans?.DateCreate ?? DateTime.Now,
                            Id=imScans?.Id??0
                        };
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.Save(i, false);
                    return "";
                }
            });
        }

        /// <summary>
        /// Inserts one ImageStorageV2 row per scan, keyed by type, then updates the client's
        /// requisites and steps. Existing rows of the same type are not looked up, so each call
        /// adds new rows.
        /// </summary>
        public Task SaveScansAsync(int clientId, Dictionary<int, string> scans)
        {
            return Task.Run(() =>
                            {
                                using (var db = _connectionFactory.OpenDbConnection())
                                {
                                    foreach (var scan in scans)
                                    {
                                        var i = new ImageStorageV2
                                                {
                                                    ClientId = clientId,
                                                    Type = scan.Key,
                                                    PhotoName = scan.Value,
                                                    DateCreate = DateTime.Now
                                                };
                                        db.Save(i, false);
                                    }
                                    // UpdateOnly writes DocumentScan on the client's existing
                                    // requisites rows and does nothing if there are none.
                                    db.UpdateOnly(new Requisites
                                                  {
                                                      DocumentScan = 54
                                                  }, x => x.DocumentScan,
                                        w => w.ClientId == clientId);

                                    // Step is overwritten with 3 (bits 0 and 1 only), and Date0
                                    // and Date1 are set to now. Any other bits are cleared. This
                                    // direct update also skips the telematics notification made by
                                    // Save(ClientsSignSteps).
                                    db.UpdateOnly(new ClientsSignSteps
                                                  {
                                                      Step=3,
                                                      Date0=DateTime.Now,
                                                      Date1=DateTime.Now
                                                  }, x => new { x.Step, x.Date0, x.Date1 },
                                        w => w.ClientId == clientId);
                                }
                            });
        }


        /// <summary>
        /// Reads from the ImageStorage table with stored bytes; returns null when no row matches,
        /// or after showing the error in a message box.
        /// </summary>
        public Task<ImageStorage> LoadImageAsync(int clientId, int type)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var db = _connectionFactory.OpenDbConnection())
                    {
                        var exp = db.From<ImageStorage>().Where(i => i.ClientId == clientId && i.Type == type);
                        var image = db.Select(exp);
                        return image.FirstOrDefault();
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
            });
        }

        /// <summary>
        /// Resolves the client's ImageStorageV2 record and downloads its bytes by PhotoName,
        /// returning an ImageStorage with the V2 Id and date; null when there is no record or no
        /// content.
        /// </summary>
        public Task<ImageStorage> LoadImageStorageAsync(int clientId, int type)
        {
            return Task.Run(async () =>
                            {
                                var i2 =await LoadImageAsyncV2(clientId, type);
                                if (i2 == null)
                                    return null;


                                var phRepo=new PhotoRepository();
                                var content=await phRepo.LoadBytesFromServer(i2.PhotoName);
                                if (content == null)
                                    return null;
                                return new ImageStorage
                                       {
                                           Id=i2.Id,
                                           ClientId = i2.ClientId,
                                           Content = content,
                                           DateCreate = i2.DateCreate,
                                           Type = type
                                       };

                            });
        }

        /// <summary>
        /// Returns the first ImageStorageV2 record of this client and type, or null.
        /// </summary>
        public Task<ImageStorageV2> LoadImageAsyncV2(int clientId, int type)
        {
            return Task.Run(() =>
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    var exp = db.From<ImageStorageV2>().Where(i => i.ClientId == clientId && i.Type == type);
                    var image = db.Select(exp);
                    return image.FirstOrDefault();
                }
            });
        }


        /// <summary>
        /// Get Index from clientimage
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public int GetIndex(int clientId, int type)
        {
            // Returns the distinct Id of the client's ImageStorage row of this type, or 0 when
            // there is none; Save1 relies on 0 meaning insert.
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<ImageStorage>().Where(i => i.ClientId == clientId && i.Type == type).Select(x=>x.Id);
                return db.ColumnDistinct<int>(exp).FirstOrDefault();
            }
        }

        /// <summary>
        /// Insert or update by the Id already set on requisites; no lookup by client is done here,
        /// unlike WorkRequisitesTable.
        /// </summary>
        public void SaveRequisites(Requisites requisites)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                db.Save(requisites, false);
            }
        }

        /// <summary>
        /// Plans are unique by DateBegin: an existing plan with the same begin date gives its Id,
        /// so Save replaces it. The match is done in memory over all plans.
        /// </summary>
        public void Save(Plan plan)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var l = db.Select<Plan>().Where(p => p.DateBegin.Equals(plan.DateBegin));
                if (l.Any())
                    plan.Id = l.First().Id;
                db.Save(plan, false);
            }
        }

        /// <summary>
        /// Also serves as a connectivity check: on failure it shows the error and shuts the
        /// application down, returning an empty list only so that the method compiles.
        /// </summary>
        public List<Plan> GetPlan()
        {
            try
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    return db.Select<Plan>();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Обращение к базе данных завершилось ошибкой:\n" + e.Message +
                                "\nВозможно, что не подключен VPN к серверу БД", "Ошибка",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown(0);
                return new List<Plan>();
            }
        }

        /// <summary>
        ///  Возвращяет клиентов поступивших за период на первый уровень
        /// </summary>
        /// <param name="date1"></param>
        /// <param name="date2"></param>
        /// <returns></returns>
        public List<ClientsSignSteps> GetLevel0(DateTime date1, DateTime date2)
        {
            // Both bounds are inclusive; clients count by Date9, the date SetSignContract stamps.
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<ClientsSignSteps>().Where(c => c.Date9 >= date1 && c.Date9 <= date2);
                return db.Select(exp);
            }
        }

        /// <summary>
        ///  Возвращяет клиентов поступивших за период на второй-третий уровень
        /// </summary>
        /// <param name="date1"></param>
        /// <param name="date2"></param>
        /// <returns></returns>
        public List<ClientsSignSteps> GetLevel1(DateTime date1, DateTime date2)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                // Both Date6 and Date9 must fall inside the same inclusive range.
                var exp = db.From<ClientsSignSteps>().Where(c => c.Date6 >= date1
                                                                  && c.Date6 <= date2
                                                                  && c.Date9 >= date1
                                                                  && c.Date9 <= date2);
                return db.Select(exp);
            }
        }

        /// <summary>
        ///  Возвращяет клиентов поступивших за период на третий уровень
        /// </summary>
        /// <param name="date1"></param>
        /// <param name="date2"></param>
        /// <returns></returns>
        public List<ClientsSignSteps> GetLevel2(DateTime date1, DateTime date2)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                // Selects by Date7 alone, inclusive bounds.
                var exp = db.From<ClientsSignSteps>().Where(c => c.Date7 >= date1
                                                                  && c.Date7 <= date2);
                return db.Select(exp);
            }
        }

        /// <summary>
        ///  Возвращяет клиентов поступивших за период на четвертый уровень
        /// </summary>
        /// <param name="date1"></param>
        /// <param name="date2"></param>
        /// <returns></returns>
        public List<ClientsSignSteps> GetLevel3(DateTime date1, DateTime date2)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                // Selects by Date8 alone, inclusive bounds.
                var exp = db.From<ClientsSignSteps>().Where(c => c.Date8 >= date1
                                                                  && c.Date8 <= date2);
                return db.Select(exp);
            }
        }

        /// <summary>
        /// Returns the Header text of the named user, or an empty string when the user is not
        /// found.
        /// </summary>
        public string GetInFace(string currentUser)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var l =db.Select<Users>().Where(u => u.Name == currentUser).ToList();
                return !l.Any() ? "" : l.First().Header;
            }
        }

        /// <summary>
        /// One invoice per client: an existing invoice for invoice.ClientId lends its Id, so Save
        /// updates it. Returns "" or the exception message.
        /// </summary>
        public string Save(InvoiceObmeto invoice)
        {
            try
            {
                var inv = GetInvoice(invoice.ClientId);
                if (inv != null)
                    invoice.Id = inv.Id;
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.Save(invoice, false);
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Insert or update by the contract's own Id; returns "" or the exception message.
        /// </summary>
        public string Save(Contract newContract)
        {
            try
            {
                using (var db = _connectionFactory.OpenDbConnection())
                {
                    db.Save(newContract, false);
                    return "";
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Marks the client's first invoice as paid (Status true) and dates it today; nothing
        /// happens when the client has no invoice.
        /// </summary>
        public void SetObmetoGetCoins(int clientId)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var invoice = db.Select<InvoiceObmeto>().FirstOrDefault(c => c.ClientId == clientId);
                if (invoice == null)
                    return;
                invoice.Status = true;
                invoice.Date=DateTime.Today;
                db.Save(invoice, false);
            }
        }


        /// <summary>
        /// Invoices whose Status is false, i.e. not yet marked by SetObmetoGetCoins.
        /// </summary>
        public List<InvoiceObmeto> GetNonPaid()
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var exp = db.From<InvoiceObmeto>().Where(inv => inv.Status == false);
                return db.Select(exp);
                
            }
        }


        /// <summary>
        /// Loads all invoices and returns the first with exactly this Number, or null.
        /// </summary>
        public InvoiceObmeto GetInvoice(string text)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var l=db.Select<InvoiceObmeto>();
                var ent = l.FirstOrDefault(x => x.Number == text);
                return ent;
            }
        }

        /// <summary>
        /// Lookup by client id, not by invoice Id; Save(InvoiceObmeto) uses it to find the row to
        /// update.
        /// </summary>
        public InvoiceObmeto GetInvoice(int id)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var l = db.Select<InvoiceObmeto>();
                var ent = l.FirstOrDefault(x => x.ClientId == id);
                return ent;
            }
        }

        /// <summary>
        /// Returns the client's invoice Number, or the fixed not-found text when there is none.
        /// </summary>
        public string GenInvoice(int clientId)
        {
            using (var db = _connectionFactory.OpenDbConnection())
            {
                var l = db.Select<InvoiceObmeto>();
                var ent = l.FirstOrDefault(x => x.ClientId == clientId);
                return ent == null ? "Не найден" : ent.Number;
            }
        }

        /// <summary>
        /// Saves each invoice as given, by its own Id, with no lookup by client.
        /// </summary>
        public Task Save(List<InvoiceObmeto> invoices)
        {
            return Task.Run(() =>
                                {
                                    using (var db = _connectionFactory.OpenDbConnection())
                                    {
                                        foreach (var invoice in invoices)
                                            db.Save(invoice, false);
                                    }
                                });
        }

        /// <summary>
        /// Returns all drivers of the client.
        /// </summary>
        public Task<List<Drivers>> LoadDrivers(int clientId)
        {
            return Task.Run(() =>
                                {
                                    using (var db = _connectionFactory.OpenDbConnection())
                                    {
                                        var exp = db.From<Drivers>().Where(x => x.ClientId == clientId);
                                        return db.Select(exp).ToList();
                                    }
                                });
        }

        /// <summary>
        /// index is the driver row Id, not a position in a list.
        /// </summary>
        public Task DeleteDriver(int index)
        {
            return Task.Run(() =>
                            {
                                using (var db = _connectionFactory.OpenDbConnection())
                                {
                                    db.Delete<Drivers>(x => x.Id == index);
                                }
                            });
        }

        /// <summary>
        /// b selects trucks (true) or other transports (false) of the client.
        /// </summary>
        public Task<List<Transports>> LoadCars(int client, bool b)
        {
            return Task.Run(() =>
                            {
                                using (var db = _connectionFactory.OpenDbConnection())
                                {
                                    var exp = db.From<Transports>().Where(x => x.ClientId == client && x.IsTruck == b);
                                    return db.Select(exp);
                                }
                            });
        }

        /// <summary>
        /// index is the transport row Id.
        /// </summary>
        public Task DeleteCar(int index)
        {
            return Task.Run(() =>
                            {
                                using (var db = _connectionFactory.OpenDbConnection())
                                {
                                    db.Delete<Transports>(x => x.Id == index);
                                }
                            });
        }

        /// <summary>
        /// Generic insert or update for any table type; every failure, whatever its cause, shows
        /// the same fixed message about missing requisites, and the returned task still completes
        /// normally.
        /// </summary>
        public Task Save<T>(T obj)
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var db = _connectionFactory.OpenDbConnection())
                    {
                        db.Save(obj, false);
                    }
                }
                catch
                {
                    MessageBox.Show("Не указаны все необходимые реквизиты", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }
    }

   
}
