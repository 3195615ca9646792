/*
 * Serves the client groups of the clients tab and loads one page of a group's clients as list
 * rows. GetListClientsAsync maps the group name to a pair of repository queries, one for the page
 * and one for the total kept in CountAll. ToItems then joins each client with its requisites in a
 * single batch. All loading runs on a pool thread, so CountAll is current only after the returned
 * task completes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Quaratra.Model;
using Quaratra.Model.DataBaseTables;

namespace Quaratra.ViewModel
{
    /// <summary>
    /// The client groups of the "Клиенты" tab (the first, "Все", is the default) and their pages,
    /// read by the repository's per-group queries; CountAll is the size of the group last read.
    /// </summary>
    public class ClientTypes : IEnumerable<string>
    {
        private static readonly string[] Groups =
        {
            "Все", "Без госномера", "Письмо в Диадок отправлено", "Договор подписан, письмо в Диадок",
            "Договор подписан, заявление на ОКЭП", "Все этапы пройдены"
        };

        private readonly QuaratraRepository _repository = new QuaratraRepository();

        public int CountAll { get; private set; }

        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)Groups).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Task<List<ListItemClient>> GetListClientsAsync(string group, int page, int size)
        {
            return Task.Run(() =>
            {
                List<Clients> clients;
                // An unknown group name gives -1 and, like "Все" at index 0, takes the default
                // branch that lists all clients.
                switch (Array.IndexOf(Groups, group))
                {
                    case 1:
                        clients = _repository.GetNonPlate(page, size);
                        CountAll = _repository.GetNonPlateCount();
                        break;
                    case 2:
                        clients = _repository.GetClientsStep1(page, size);
                        CountAll = _repository.GetClientsStep1Count();
                        break;
                    case 3:
                        clients = _repository.GetClientsStep2(page, size);
                        CountAll = _repository.GetClientsStep2Count();
                        break;
                    case 4:
                        clients = _repository.GetClientsStep3(page, size);
                        // This group's total is the length of its full list, read as one page
                        // starting at 0 with int.MaxValue rows.
                        CountAll = _repository.GetClientsStep3(0, int.MaxValue).Count;
                        break;
                    case 5:
                        clients = _repository.GetClientsStepAll(page, size);
                        CountAll = _repository.GetClientsStepAllCount();
                        break;
                    default:
                        // The repository's async calls are waited on with Result inside this pool
                        // thread.
                        clients = _repository.GetClientsAsync(page, size, "0-0").Result;
                        CountAll = _repository.GetClientsCount();
                        break;
                }
                return ToItems(_repository, clients, group);
            });
        }

        public Task<ListItemClient> GetListClientAsync(int id)
        {
            // The result is null when no client with this id is found, and the row's Type is
            // empty.
            return Task.Run(() => ToItems(_repository, _repository.GetClientsAsync(id).Result, "").FirstOrDefault());
        }

        public static Task<List<ListItemClient>> GetFound(List<int> ids)
        {
            var repository = new QuaratraRepository();
            // Rows are labelled "Найденные", a label that is not one of the Groups entries.
            return Task.Run(() => ToItems(repository, repository.GetClientsByIds(ids), "Найденные"));
        }

        private static List<ListItemClient> ToItems(QuaratraRepository repository, List<Clients> clients, string group)
        {
            // Requisites for all clients on the page come in one query, and an empty page skips
            // it.
            var requisites = clients.Count == 0 ? new List<Requisites>() : repository.GetRequisitesAsync(clients.Select(c => c.Id)).Result;
            return clients.Select(c =>
            {
                // A client without requisites gets a blank Requisites, so its name, INN and town
                // are the blank defaults.
                var r = requisites.FirstOrDefault(x => x.ClientId == c.Id) ?? new Requisites();
                return new ListItemClient
                {
                    Index = c.Id,
                    ListClientName = r.FirmShortName,
                    Phone = StringExtension.ToEasyViewPhone(c.Phone),
                    Inn = r.Inn,
                    Type = group,
                    Town = r.Town,
                    Date = c.DateCreate.ToShortDateString()
                };
            }).ToList();
        }
    }
}
