/*
 * Runs the CRM's database-backed repository jobs as a console program: Main calls each test,
 * prints ok with its count of passed checks or FAIL with the failing message, and exits with 1 if
 * any test threw. Every test gets a check delegate from Checker, which throws on the first false
 * condition and counts the ones that held. Clients are created through NewClient, each with its
 * own phone number. All tests share one static repository and one database, so rows left by
 * earlier tests stay visible to later ones, which matters wherever a test counts every client or
 * expects a given newest row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Model;
using Newtonsoft.Json;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;
using Quaratra.Tools;
using Quaratra.ViewModel;
using ServiceStack.OrmLite;

namespace Quaratra.Tests
{
    /// <summary>
    /// The CRM's jobs that reach the database, one test each, on the database of App.config (run.sh
    /// makes it empty first). Each test counts its checks and throws on the first failure.
    /// </summary>
    internal static class CrmTests
    {
        private static readonly QuaratraRepository Repo = new QuaratraRepository();

        /// <summary>
        /// Each test is caught on its own, so a failure does not stop the rest; the return value is
        /// the process exit code, 0 only when none failed.
        /// </summary>
        private static int Main()
        {
            var tests = new Dictionary<string, Func<int>>
            {
                { "client saved and reopened with requisites and sign steps", ClientCard },
                { "search", Search },
                { "clients by type", ClientsByType },
                { "leads and their statuses", Leads },
                { "invoices marked paid", Invoices },
                { "users", UsersAdmin },
                { "plans", Plans },
                { "contracts", Contracts },
                { "drivers and trucks", DriversAndTrucks },
                { "scans on the photo server", Scans },
                { "contract printed", ContractPrint }
            };
            int passed = 0, failed = 0;
            foreach (var test in tests)
            {
                try
                {
                    // test.Value() runs inside the concatenation, so the ok line is printed only
                    // after the test has returned; an exception skips it and the message shown is
                    // the failed check's text or that of whatever call threw, such as Single on
                    // several rows.
                    Console.WriteLine("ok   " + test.Key + " (" + test.Value() + " checks)");
                    passed++;
                }
                catch (Exception e)
                {
                    Console.WriteLine("FAIL " + test.Key + ": " + e.Message);
                    failed++;
                }
            }
            Console.WriteLine(passed + " passed, " + failed + " failed");
            return failed == 0 ? 0 : 1;
        }

        /// <summary>
        /// The returned check and the count function share the local n, so count reports how many
        /// checks have passed so far. A test returns count() at its end, which it reaches only when
        /// every check held: three true checks then return gives 3.
        /// </summary>
        private static Action<bool, string> Checker(out Func<int> count)
        {
            var n = 0;
            count = () => n;
            return (ok, message) => { if (!ok) throw new Exception(message); n++; };
        }

        /// <summary>A new client as Main.SaveNewClient builds it, saved by SaveClient; returns its id.</summary>
        private static int NewClient(string phone, string firm, string plate = "", int step = 0)
        {
            // Client row, requisites and sign steps are saved in one SaveClient call. Inn and
            // ChifInn are "77" plus the phone, Ogrn is "3" plus the phone plus "1234", and the
            // e-mail is the phone at example.com, which the search test relies on. ChifPhone is
            // not set, so the card test sees it filled from the client's phone.
            var result = Repo.SaveClient(new ClientQuaratra
            {
                Client = new Clients { Phone = phone, LegalForm = 1, Status = 1, DateCreate = DateTime.Now },
                Requisites = new Requisites
                {
                    Inn = "77" + phone, LegalForm = 1, FirmFullName = "Индивидуальные предприниматели " + firm, FirmShortName = "ИП " + firm,
                    ChifName = firm, ChifPost = "Индивидуальный предприниматель", ChifInn = "77" + phone, Ogrn = "3" + phone + "1234", Kpp = "", Okpo = "", Okato = "", Oktmo = "",
                    ZipCode = "350000", Region = "Краснодарский край", Town = "Краснодар", Street = "ул. Красная", House = "д. 1",
                    ZipCodeF = "350000", RegionF = "Краснодарский край", TownF = "Краснодар", StreetF = "ул. Красная", HouseF = "д. 1",
                    Bik = "040349602", BankName = "Банк", CorrAccaunt = "30101810100000000602", Accaunt = "40802810000000000001",
                    PaspNum = "03 12 345678", PaspCod = "230-001", PaspWho = "ОВД", PaspDate = new DateTime(2010, 5, 6),
                    Name = "Иван", SurName = firm, Patron = "Петрович", Plate = plate, Email = phone + "@example.com", Type = 1
                },
                SignSteps = new ClientsSignSteps { Step = step, Date0 = DateTime.Today }
            });
            // SaveClient reports failure as a non-empty string rather than throwing, so it is
            // turned into an exception here; the id is then looked up by phone, which only works
            // because each call uses a different phone.
            if (result != "") throw new Exception("SaveClient: " + result);
            return Repo.GetClientId(phone);
        }

        private static int ClientCard()
        {
            var check = Checker(out var count);
            // Writes a telematics-side user whose login equals the client's phone before the
            // client is saved; the link row polled for later is matched to the client by
            // QuaratraId.
            using (var db = new OrmLiteConnectionFactory(System.Configuration.ConfigurationManager.ConnectionStrings["Zernovoz"].ConnectionString, MySqlDialect.Provider).OpenDbConnection())
                db.Save(new Model.Zernovoz.ZernovozUser { Login = "9001000001" });
            var id = NewClient("9001000001", "Иванов", "А123ВС23", 3);
            check(id > 0, "the saved client has an id");
            var card = Repo.GetClientQuaratra(id);
            check(card.Client.Id == id && card.Client.Phone == "9001000001", "the card reopens the clients row");
            check(card.Requisites.ClientId == id && card.Requisites.Inn == "779001000001" && card.Requisites.Bik == "040349602" &&
                  card.Requisites.PaspDate == new DateTime(2010, 5, 6), "the requisites come back");
            check(card.Requisites.Plate == "A123BC23", "the plate is stored in Latin letters");
            check(card.Requisites.ChifPhone == "9001000001", "an empty chief's phone is the client's phone");
            check(card.SignSteps.ClientId == id && card.SignSteps.Step == 3 && card.SignSteps.Date0 == DateTime.Today, "the sign steps come back");
            check(card.Contract.Id == 0 && card.Comments.Count == 0, "no contract and no comments yet");
            Repo.SaveComment(new Comment { ClientId = id, UserId = 1, Text = "перезвонить", DateCreate = DateTime.Now });
            check(Repo.GetClientQuaratra(id).Comments.Single().Text == "перезвонить", "a comment is listed on the card");

            // The copy is edited below while card is still compared with it, so the inequality
            // check also shows that the copy holds its own Requisites and SignSteps objects rather
            // than sharing card's.
            var edited = new ClientQuaratra(card);
            check(edited.Equals(card), "a copy of the card equals it");
            edited.Requisites.Town = "Сочи";
            // SetBit returns the new step value, so it has to be assigned back to Step.
            edited.SignSteps.Step = edited.SignSteps.Step.SetBit(9);
            check(!edited.Equals(card), "an edit makes the copy differ");
            check(!new Clients(card.Client) { Phone = null }.Equals(card.Client) && !new Requisites(new Address()) { Id = card.Requisites.Id, ClientId = id }.Equals(card.Requisites),
                "a record with empty fields differs");
            check(Repo.SaveClient(edited) == "", "the edited card saves");
            card = Repo.GetClientQuaratra(id);
            // CheckBit(1) confirms that setting bit 9 kept the bits of the original step value 3
            // given to NewClient.
            check(card.Requisites.Town == "Сочи" && card.SignSteps.Step.CheckBit(9) && card.SignSteps.Step.CheckBit(1), "the edits come back");
            // Each lookup by the one id must return exactly one row, which shows the second
            // SaveClient updated the existing clients, requisites and steps rows instead of adding
            // new ones.
            check(Repo.GetClientsByIds(new List<int> { id }).Count == 1 && Repo.GetRequisitesAsync(new[] { id }).Result.Count == 1 &&
                  Repo.GetStepsAsync(new[] { id }).Result.Count == 1, "saving again updates the rows");

            var link = (Model.Zernovoz.QuaratraUser)null;
            // Polls at most 50 times at 100 ms, about five seconds, and stops early once a link
            // with status 3 is read; each round opens a fresh connection.
            for (var i = 0; i < 50 && (link == null || link.Status != 3); i++)
            {
                Thread.Sleep(100);
                using (var db = new OrmLiteConnectionFactory(System.Configuration.ConfigurationManager.ConnectionStrings["Zernovoz"].ConnectionString, MySqlDialect.Provider).OpenDbConnection())
                    link = db.Select<Model.Zernovoz.QuaratraUser>().FirstOrDefault(q => q.QuaratraId == id);
            }
            check(link != null && link.Status == 3, "the telematics subsystem gets status 3 (contract signed)");

            check(Repo.RemoveClientAsync(id).Result == "Ok" && Repo.GetClient(id) == null, "a removed client is gone");
            return count();
        }

        private static int Search()
        {
            var check = Checker(out var count);
            // Only the first client has a plate. The second client's data must match none of the
            // searches below, since Single throws when more than one row comes back.
            var id = NewClient("9001000002", "Петров", "В777ОР93");
            NewClient("9001000003", "Сидоров");
            check(Repo.GetContacts("Петров").Single().ClientId == id, "a contact is found by surname");
            // The plate was saved with Cyrillic letters and is searched with the Latin
            // look-alikes, the form the card test showed is stored.
            check(Repo.GetContacts("B777OP93").Single().ClientId == id, "by plate");
            check(Repo.GetContacts("9001000002@example.com").Single().ClientId == id, "by e-mail");
            check(Repo.GetContacts("9001000002").Single().ClientId == id, "by phone");
            check(Repo.GetContacts("нет такого").Count == 0, "an unknown text finds nothing");
            check(Repo.SearchRequisites("Петров").Single().ClientId == id, "a firm is found by part of its name");
            // The OGRN built by NewClient: "3" + "9001000002" + "1234" gives 390010000021234.
            check(Repo.SearchRequisites("390010000021234").Single().ClientId == id, "by OGRN");
            var names = Repo.GetClients(new List<int> { id });
            check(names.Count == 1 && names.Single().Value == id && names.Single().Key.StartsWith("Петров"), "the found clients are named");
            var found = ClientTypes.GetFound(new List<int> { id }).Result;
            // The tab lists the firm's short name and formats the ten-digit phone 9001000002 as
            // +7(900)100-00-02.
            check(found.Single().Index == id && found[0].ListClientName == "ИП Петров" && found[0].Phone == "+7(900)100-00-02", "the clients tab lists them");
            return count();
        }

        private static int ClientsByType()
        {
            var check = Checker(out var count);
            // Step 67 is 64 + 3, and 1023 has its ten lowest bits set. The checks below expect the
            // first client only in the Diadoc-letter group and the second only in the every-step
            // group.
            var plated = NewClient("9001000004", "Кузнецов", "Е001КХ23", 64 + 3);
            var bare = NewClient("9001000005", "Смирнов", "", 1023);
            var types = new ClientTypes();
            check(types.First() == "Все" && types.Count() == 6, "the groups start with Все");
            // CountAll is state on the ClientTypes instance, set by the latest GetListClientsAsync
            // call, so each check reads it right after the listing it refers to.
            var all = types.GetListClientsAsync("Все", 0, 100).Result;
            check(all.Count == Repo.GetClients().Count && types.CountAll == all.Count, "Все lists every client");
            // The bare client was saved after the plated one, and both after every earlier test's
            // clients, so newest-first order puts them at indexes 0 and 1.
            check(all[0].Index == bare && all[1].Index == plated, "newest first");
            // The two numbers act as offset and page size: offset 0 with size 1 gives the newest
            // client, offset 1 with size 1 the next.
            check(types.GetListClientsAsync("Все", 0, 1).Result.Single().Index == bare && types.GetListClientsAsync("Все", 1, 1).Result.Single().Index == plated, "pages");
            var noPlate = types.GetListClientsAsync("Без госномера", 0, 100).Result;
            check(noPlate.Any(c => c.Index == bare) && noPlate.All(c => c.Index != plated) && types.CountAll == noPlate.Count, "clients without a plate");
            var diadoc = types.GetListClientsAsync("Письмо в Диадок отправлено", 0, 100).Result;
            check(diadoc.Single().Index == plated && types.CountAll == 1, "clients whose Diadoc letter went out");
            check(types.GetListClientsAsync("Все этапы пройдены", 0, 100).Result.Single().Index == bare && types.CountAll == 1, "clients through every step");
            var item = types.GetListClientAsync(plated).Result;
            check(item.Index == plated && item.Town == "Краснодар" && item.Inn == "779001000004", "one client's row is reread");
            return count();
        }

        private static int Leads()
        {
            var check = Checker(out var count);
            var docs = new ContactsDocs { Inn = "770000000001" };
            docs.Passport.SurName = "Лидов";
            // LastCall, IpRequest and Folders hold JSON text; the check below deserializes each
            // back into its type.
            var contact = new NewContactTable
            {
                Name = "Лидов Лид", Phone = "+79002000001", DateCreate = DateTime.Today,
                LastCall = JsonConvert.SerializeObject(new CallInfo { Calls = { new CallResult { Date = DateTime.Now, Result = CallResults.НетНаМесте } }, TrucksCount = 2 }),
                IpRequest = JsonConvert.SerializeObject(docs),
                Folders = JsonConvert.SerializeObject(new Dictionary<ScanTypes, string> { { ScanTypes.PaspFace, "C:\\scans" } }),
                User = 7
            };
            // SaveNewContactAsync returns the row id; given a row that already has an id, as at
            // the end of this test, it updates that row.
            var id = Repo.SaveNewContactAsync(contact).Result;
            check(id > 0, "a new lead gets its id");
            var stored = Repo.GetNewContactsAsync(0).Result.Single(x => x.Id == id);
            check(stored.Name == "Лидов Лид" && stored.Status == 0, "it is listed as new");
            check(JsonConvert.DeserializeObject<ContactsDocs>(stored.IpRequest).Passport.SurName == "Лидов" &&
                  JsonConvert.DeserializeObject<CallInfo>(stored.LastCall).Calls.Single().Result == CallResults.НетНаМесте &&
                  JsonConvert.DeserializeObject<Dictionary<ScanTypes, string>>(stored.Folders)[ScanTypes.PassportFace] == "C:\\scans", "its documents and calls come back");
            // Status goes 0, 1, 0, 3 and then 2. GetNewContactsAsync with a status lists only that
            // status, and without one lists all.
            Repo.SetContactStatusAsync(id, 1).Wait();
            check(Repo.GetNewContactsAsync(1).Result.Any(x => x.Id == id) && Repo.GetNewContactsAsync(0).Result.All(x => x.Id != id), "taken into work");
            Repo.SetContactStatusAsync(id, 0).Wait();
            stored = Repo.GetNewContactsAsync(0).Result.Single(x => x.Id == id);
            // The lead was saved with User 7, and returning it to status 0 clears the user.
            check(stored.User == 0, "back to new, it has no user");
            Repo.SetContactStatusAsync(id, 3).Wait();
            check(Repo.GetNewContactsAsync(3).Result.Any(x => x.Id == id) && Repo.GetNewContactsAsync().Result.Any(x => x.Id == id), "refused, and in the list of all");
            stored.Name = "Лидов Лид Лидович";
            stored.Status = 3;
            // stored carries the existing Id, so saving it must update the row: exactly one lead
            // remains with this phone.
            check(Repo.SaveNewContactAsync(stored).Result == id && Repo.GetNewContactsAsync().Result.Count(x => x.Phone == "+79002000001") == 1, "an edited lead is updated");

            // A lead made a client (Main.ExportToClient, then SaveNewClient) takes its scans along.
            Repo.SetContactStatusAsync(id, 2).Wait();
            var client = NewClient("9002000001", "Лидов");
            // Scans are passed as scan type, cast to int, mapped to photo name.
            Repo.SaveScansAsync(client, new Dictionary<int, string> { { (int)ScanTypes.Inn, "inn-photo" }, { (int)ScanTypes.PassportHose, "home-photo" } }).Wait();
            check(Repo.GetNewContactsAsync(2).Result.Any(x => x.Id == id), "the lead became a client");
            check(Repo.LoadImageAsyncV2(client, 1).Result.PhotoName == "inn-photo" && Repo.LoadImageAsyncV2(client, 5).Result.PhotoName == "home-photo", "its scans are the client's documents");
            var steps = Repo.GetClientSignSteps(client);
            check(Repo.GetRequisitesAsync(client).Result.DocumentScan == 54 && steps.Step == 3 && steps.Date1.Date == DateTime.Today, "and mark the documents and passport steps");
            return count();
        }

        private static int Invoices()
        {
            var check = Checker(out var count);
            var a = NewClient("9001000006", "Васильев");
            var b = NewClient("9001000007", "Павлов");
            // GenInvoice gives the client's invoice number, or the text "Не найден" when it has
            // none.
            check(Repo.GenInvoice(a) == "Не найден", "no invoice yet");
            check(Repo.Save(new InvoiceObmeto { ClientId = a, Number = "ОК-1", Amount = 900, DateCreate = DateTime.Now, Date = DateTime.Today }) == "", "an invoice saves");
            check(Repo.Save(new InvoiceObmeto { ClientId = b, Number = "ОК-2", Amount = 1200.5f, DateCreate = DateTime.Now, Date = DateTime.Today }) == "", "another");
            // Same client and number again. GetNonPaid below must show one invoice for the client
            // with the new amount 950, so this save replaced the first instead of adding a row.
            check(Repo.Save(new InvoiceObmeto { ClientId = a, Number = "ОК-1", Amount = 950, DateCreate = DateTime.Now, Date = DateTime.Today }) == "", "a client's invoice saves again");
            var unpaid = Repo.GetNonPaid();
            check(unpaid.Count(x => x.ClientId == a) == 1 && unpaid.Single(x => x.ClientId == a).Amount == 950 && unpaid.Any(x => x.Number == "ОК-2"), "a client has one unpaid invoice");
            check(Repo.GenInvoice(a) == "ОК-1" && Repo.GetInvoice("ОК-2").ClientId == b, "found by client and by number");
            // GetClientsList maps each client id to a list whose first item is the full firm name
            // and second the INN, e.g. 779001000006 for phone 9001000006.
            var names = Repo.GetClientsList(unpaid.Select(x => x.ClientId).ToList());
            check(names[a][0] == "Индивидуальные предприниматели Васильев" && names[a][1] == "779001000006", "the list shows firm and INN");
            Repo.SetObmetoGetCoins(a);
            // GetInvoice is called here with a client id and above with an invoice number.
            check(Repo.GetInvoice(a).Status && Repo.GetInvoice(a).Date == DateTime.Today && Repo.GetNonPaid().All(x => x.ClientId != a), "the OKEP payment marks it paid");
            var second = Repo.GetNonPaid().Single(x => x.Number == "ОК-2");
            second.Status = true;
            // Saving a list runs as a task and is waited on before the next read.
            Repo.Save(new List<InvoiceObmeto> { second }).Wait();
            check(Repo.GetNonPaid().All(x => x.Number != "ОК-2") && Repo.GetInvoice(b).Status, "statuses saved from the invoices tab");
            return count();
        }

        private static int UsersAdmin()
        {
            var check = Checker(out var count);
            // Read while the empty database has no admin row; this same object is edited and saved
            // at the end.
            var admin = Repo.GetUsers("admin");
            check(admin.IsAdmin && Repo.CheckLogin("admin", Functions.CalculateMD5Hash("admin")) != null, "with no admin row, admin/admin logs in");
            check(Repo.Save(new Users { Name = "ivanov", Password = Functions.CalculateMD5Hash("secret"), ShortName = "Иванов И.", CreationDate = DateTime.Now }) == "", "a new user saves");
            check(Repo.GetAllUsers().Contains("ivanov"), "it is listed");
            check(Repo.CheckLogin("ivanov", Functions.CalculateMD5Hash("secret")) != null && Repo.CheckLogin("ivanov", Functions.CalculateMD5Hash("wrong")) == null, "the password is checked");
            var user = Repo.GetUsers("ivanov");
            Repo.SetLoginTime(user);
            // The check expects GetCurrentUser to give the id of the user just passed to
            // SetLoginTime.
            check(Repo.GetUsers("ivanov").LastDate > DateTime.Now.AddMinutes(-1) && Repo.GetCurrentUser() == user.Id, "the login time is kept");
            user.Password = user.Password.GetNonEmptyMD5("");
            user.Header = "менеджера Иванова И.И., действующего на основании доверенности";
            user.ShowInvoice = true;
            // Saving a user that already has an id must update it, so the login stays listed once.
            check(Repo.Save(user) == "" && Repo.GetAllUsers().Count(x => x == "ivanov") == 1, "an edited user is updated");
            // GetInFace returns the user's Header text, the heading used in contracts.
            check(Repo.GetInFace("ivanov") == user.Header && Repo.GetUsers("ivanov").ShowInvoice, "the contract heading is the user's");
            user.Password = user.Password.GetNonEmptyMD5("newsecret");
            check(Repo.Save(user) == "" && Repo.CheckLogin("ivanov", Functions.CalculateMD5Hash("newsecret")) != null, "the password changes");
            check(Repo.GetUserNamesAsync().Result[user.Id] == "ivanov", "user names by id");
            // DeleteUser, like Save, reports success with an empty string.
            check(Repo.DeleteUser("ivanov") == "" && Repo.GetUsers("ivanov") == null, "a deleted user is gone");
            // The built-in admin is edited twice in one session, as SaveChangeUser does, each time with a new password.
            admin.Password = admin.Password.GetNonEmptyMD5("first");
            Repo.Save(admin);
            admin.Password = admin.Password.GetNonEmptyMD5("second");
            check(Repo.Save(admin) == "" && Repo.GetAllUsers().Count(x => x == "admin") == 1, "an edited admin stays one user");
            return count();
        }

        private static int Plans()
        {
            var check = Checker(out var count);
            var month = new DateTime(2031, 3, 1);
            // Both plans use the same DateBegin; the second must replace the first rather than sit
            // beside it.
            Repo.Save(new Plan { DateBegin = month, Part0 = 1, Part1 = 2, Part2 = 3, Part3 = 4 });
            Repo.Save(new Plan { DateBegin = month, Part0 = 5, Part1 = 6, Part2 = 7, Part3 = 8 });
            var plan = Repo.GetPlan().Where(p => p.DateBegin == month).ToList();
            check(plan.Count == 1 && plan[0].Part0 == 5 && plan[0].Part3 == 8, "a month has one plan, the last saved");
            var id = NewClient("9001000008", "Планов");
            // Reads the steps row NewClient created; setting bit 8 and a Date8 inside the month
            // puts the client in GetLevel3 for that month.
            var steps = Repo.GetClientSignSteps(id);
            steps.Date8 = new DateTime(2031, 3, 10);
            steps.Step = steps.Step.SetBit(8);
            Repo.Save(steps);
            // The range runs from the first of the month to one minute before the next month, so
            // the tenth lies inside; the next range starts at the next month's first and excludes
            // it.
            check(Repo.GetLevel3(month, month.AddMonths(1).AddMinutes(-1)).Single().ClientId == id, "the month's OKEP clients count against it");
            check(Repo.GetLevel3(month.AddMonths(1), month.AddMonths(2)).Count == 0, "not the next month's");
            return count();
        }

        private static int Contracts()
        {
            var check = Checker(out var count);
            var id = NewClient("9001000009", "Договоров");
            // A second call for the same client returns the same number instead of issuing
            // another; after the first call the client has a draft contract with Type -1 and
            // today's date.
            var number = Functions.GetNextNumContract(id);
            check(number > 0 && Functions.GetNextNumContract(id) == number, "a printed contract gets one number");
            var contract = Repo.GetContract(id);
            check(contract.Type == -1 && contract.Date == DateTime.Today, "it is a draft of today");
            // listed tells whether the client appears in the first 100 rows of GetClientsAsync
            // under a filter code; the codes follow the contract from ready, through sent, to
            // received, as the check messages say.
            Func<string, bool> listed = filter => Repo.GetClientsAsync(0, 100, filter).Result.Any(c => c.Id == id);
            check(listed("1-0") && !listed("2-0"), "ready to be sent");
            Repo.SetSendContractAsync(new[] { id }).Wait();
            check(!listed("1-0") && listed("2-0") && !listed("3-0"), "sent, not received");
            Repo.SetReceivedContractAsync(new[] { id }).Wait();
            check(listed("3-0") && Repo.GetContract(id).DateReceived == DateTime.Today, "received");
            Repo.SetSignContract(new[] { id }).Wait();
            // Signing sets Type 1 and sign-step bit 9, and takes the client out of the received
            // filter.
            check(Repo.GetContract(id).Type == 1 && Repo.GetClientSignSteps(id).Step.CheckBit(9) && !listed("3-0"), "signed: step 9 is set");
            // The client's name in GetClients ends with the contract number issued above.
            check(Repo.GetClients(new List<int> { id }).Single().Key.EndsWith("; Договор № " + number), "the contract number is shown");
            return count();
        }

        private static int DriversAndTrucks()
        {
            var check = Checker(out var count);
            var id = NewClient("9001000010", "Водителев");
            // Save returns a task here, so it is waited on before loading.
            Repo.Save(new Drivers { ClientId = id, Name = "Пётр", SurName = "Шофёров", Patron = "Ильич", Passport = "03 11 111111", DateCreate = DateTime.Now }).Wait();
            var driver = Repo.LoadDrivers(id).Result.Single();
            check(driver.SurName == "Шофёров" && driver.Face == null, "a driver is listed");
            driver.License = "23 АА 123456";
            driver.Face = "0b6c2a0e-photo";
            // driver was loaded with its id, so this save updates the row; Face started null and
            // now holds a photo name.
            Repo.Save(driver).Wait();
            driver = Repo.LoadDrivers(id).Result.Single();
            check(driver.License == "23 АА 123456" && driver.Face == "0b6c2a0e-photo", "an edited driver is updated");
            Repo.Save(new Transports { ClientId = id, IsTruck = true, IsOwner = true, Plate = "А001АА23", DateCreate = DateTime.Now }).Wait();
            Repo.Save(new Transports { ClientId = id, IsTruck = false, IsOwner = false, Plate = "АА0001 23", Base = "lease-photo", DateCreate = DateTime.Now }).Wait();
            // The LoadCars flag picks trucks (IsTruck true) or trailers, while LoadCarsAsync over
            // client ids returns both kinds.
            var trucks = Repo.LoadCars(id, true).Result;
            var trailers = Repo.LoadCars(id, false).Result;
            check(trucks.Single().Plate == "А001АА23" && trucks[0].IsOwner && trailers.Single().Base == "lease-photo" && !trailers[0].IsOwner, "trucks and trailers apart");
            check(Repo.LoadCarsAsync(new[] { id }).Result.Count == 2, "all of a client's vehicles");
            // Deleting by id removes only the truck; the trailer stays.
            Repo.DeleteCar(trucks[0].Id).Wait();
            Repo.DeleteDriver(driver.Id).Wait();
            check(Repo.LoadCars(id, true).Result.Count == 0 && Repo.LoadCars(id, false).Result.Count == 1 && Repo.LoadDrivers(id).Result.Count == 0, "deleted ones are gone");
            return count();
        }

        private static int Scans()
        {
            var check = Checker(out var count);
            var id = NewClient("9001000011", "Сканов");
            // Content of type 4 goes to the photo server; LoadImageStorageAsync reads the bytes
            // back, and LoadImageAsyncV2 gives the record whose PhotoName is used to delete it.
            check(Repo.Save(new ImageStorage { ClientId = id, Type = 4, Content = new byte[] { 1, 2, 3 } }).Result == "", "a scan saves");
            check(Repo.LoadImageStorageAsync(id, 4).Result.Content.SequenceEqual(new byte[] { 1, 2, 3 }), "it loads back from the photo server");
            new PhotoRepository().Delete(Repo.LoadImageAsyncV2(id, 4).Result.PhotoName);
            // Polls for up to about five seconds, so a deletion that shows up late still passes.
            for (var i = 0; i < 50 && Repo.LoadImageStorageAsync(id, 4).Result != null; i++) Thread.Sleep(100);
            check(Repo.LoadImageStorageAsync(id, 4).Result == null, "a deleted scan is gone");
            // A missing name loads as a blank image one pixel wide instead of failing.
            check(new PhotoRepository().LoadPhoto("no-such-photo").Result.Width == 1, "a missing photo loads as a blank");
            return count();
        }

        private static int ContractPrint()
        {
            var check = Checker(out var count);
            // CreateContract writes 1.docx relative to the current directory, so that is set to
            // the executable's folder. The old file is deleted first so the document opened is
            // this run's; File.Delete does not throw when it is missing.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            File.Delete("1.docx");
            // Address and Passport start with a newline; the checks expect each to follow ": " on
            // a line of its own, with the newline turned into a Word break instead of staying
            // inside a text run.
            new DocProcessor { NumContract = "17", Address = "\n350000 Краснодар", Passport = "\nПаспорт 03 12 345678" }.CreateContract(DateTime.Today);
            using (var doc = WordprocessingDocument.Open("1.docx", false))
            {
                var parts = doc.MainDocumentPart.Document.Body.Descendants().ToList();
                // Flattens the body in document order: text runs give their text, and each break
                // or paragraph start gives "\n", so "Договор № 17\n" means the number ends its
                // line.
                var text = string.Concat(parts.Select(e => e is W.Text t ? t.Text : e is W.Break || e is W.Paragraph ? "\n" : ""));
                // A "%" left in the text means a placeholder was not replaced.
                check(!text.Contains("%") && text.Contains("Договор № 17\n"), "every placeholder is replaced");
                check(text.Contains(": \nПаспорт 03 12 345678") && text.Contains(": \n350000") && parts.OfType<W.Text>().All(t => !t.Text.Contains("\n")),
                    "the multi-line blocks are on lines of their own");
            }
            return count();
        }
    }
}
