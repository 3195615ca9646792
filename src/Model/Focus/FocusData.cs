/*
 * Fetches registry data for a legal entity or a sole trader as JSON from a remote API and flattens
 * it into FocusData, which is also mapped to the accreditation_inn_cache table.
 * FocusRepository.GetFocusData picks the parser by INN length: 10 characters goes to GetUl, and
 * any other length goes to GetIp. Both parsers deserialize the body into an array of the DTO
 * classes below with DataContractJsonSerializer, which binds JSON keys to property names
 * case-sensitively. Each parser reads only the first array element. Assigning Inn and Oktmo also
 * sets Ip and Place, so those two are never set directly.
 */
using System.Threading.Tasks;
using Model;
using Quaratra.Tools;
using ServiceStack;
using Json = System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.Focus
{
	/// <summary>
	/// Ip and Place have private setters and are filled only through the Inn and Oktmo setters.
	/// </summary>
	[Alias("accreditation_inn_cache")]
	public class FocusData
	{
		private string _inn;
		private string _oktmo;

		/// <summary>
		/// Opf starts empty and Address is created here, so GetUl can assign address fields without
		/// a null check, and results from GetIp still carry an empty Address.
		/// </summary>
		public FocusData()
		{
			Opf = "";
			Address = new Address();
		}

		[Alias("inn")]
		public string Inn 
		{ 
			get => _inn; 
			// Ip becomes true for values longer than 10 characters, which separates the 12-digit
			// INN of individuals from the 10-digit INN of legal entities. A null INN gives false,
			// because a lifted comparison with null is false.
			set
			{
				_inn = value;
				Ip = value?.Length > 10;
			}
		}
		[Alias("ogrn")]
		public string Ogrn { get; set; }
		[Alias("oktmo")]
		public string Oktmo
		{
			get => _oktmo; 
			// Place is recomputed on every assignment, so it always follows the last Oktmo value
			// as passed through GetPlace.
			set
			{
				_oktmo = value;
				Place = GetPlace(value);
			}
		}

		/// <summary>
		/// Returns its input unchanged, so Place mirrors Oktmo.
		/// </summary>
		private static string GetPlace(string value)
		{
			return value;
		}

		[Alias("name")]
		public string Name { get; set; }
		/// <summary>
		/// Position, InnPosition and Address carry no column alias, unlike the other persisted
		/// properties.
		/// </summary>
		public string Position { get; set; }
		public string InnPosition { get; set; }

		[Alias("shortName")]
		public string ShortName { get; set; }

		[Alias("fullName")]
		public string FullName { get; set; }
		[Alias("ip")]
		public bool Ip { get; private set; }
		[Alias("place")]
		public string Place { get; private set; }

		[Alias("status")]
		public string Status { get; set; }
		[Alias("kpp")]
		public string Kpp { get; set; }
		[Alias("ofp")]
		public string Opf { get; set; }
		[Alias("okato")]
		public string Okato { get; set; }
		[Alias("okpo")]
		public string Okpo { get; set; }

		public Address Address { get; set; }
	}

	public class Status
	{
		/// <summary>
		/// Each DTO property name below matches a JSON key, so renaming a property stops that key
		/// from binding and leaves the property null.
		/// </summary>
		public string statusString { get; set; }
	}

	public class IP
	{
		public string fio { get; set; }
		public string okpo { get; set; }
		public string okato { get; set; }
		public string okfs { get; set; }
		public string okogu { get; set; }
		public string okopf { get; set; }
		public string opf { get; set; }
		public string oktmo { get; set; }
		public string registrationDate { get; set; }
		public Status status { get; set; }
	}

	public class BriefReport
	{
		public Summary summary { get; set; }
	}

	public class FocusJsonIp
	{
		public string inn { get; set; }
		public string ogrn { get; set; }
		public string focusHref { get; set; }
		public IP IP { get; set; }
		public BriefReport briefReport { get; set; }
		public ContactPhones contactPhones { get; set; }
	}

	public class LegalName
	{
		/// <summary>
		/// Capitalised so that it receives the "short" key, which GetUl renames to "Short" in the
		/// raw text before deserializing.
		/// </summary>
		public string Short { get; set; }
		public string full { get; set; }
		public string date { get; set; }
	}

	public class RegionName
	{
		public string topoShortName { get; set; }
		public string topoFullName { get; set; }
		public string topoValue { get; set; }
	}

	public class Street
	{
		public string topoShortName { get; set; }
		public string topoFullName { get; set; }
		public string topoValue { get; set; }
	}

	public class House
	{
		public string topoShortName { get; set; }
		public string topoFullName { get; set; }
		public string topoValue { get; set; }
	}

	public class ParsedAddressRF
	{
		public string zipCode { get; set; }
		public string regionCode { get; set; }
		public RegionName regionName { get; set; }
		public Street street { get; set; }
		public House house { get; set; }
		public string kladrCode { get; set; }
		public City city { get; set; }
	}

	public class LegalAddress
	{
		public ParsedAddressRF parsedAddressRF { get; set; }
		public string date { get; set; }
	}

	public class City
	{
		public string topoShortName { get; set; }
		public string topoFullName { get; set; }
		public string topoValue { get; set; }
	}

	public class Bulk
	{
		public string topoShortName { get; set; }
		public string topoFullName { get; set; }
		public string topoValue { get; set; }
	}

	public class Branch
	{
		public string name { get; set; }
		public ParsedAddressRF ParsedAddressRf { get; set; }
		public string date { get; set; }
	}
	public class Head
	{
		public string fio { get; set; }
		public string innfl { get; set; }
		public string position { get; set; }
		public string date { get; set; }
	}
	public class Kpp
	{
		public string kpp { get; set; }
		public string date { get; set; }
	}
	public class History
	{
		public System.Collections.Generic.List<Kpp> kpps { get; set; }
		public System.Collections.Generic.List<LegalName> legalNames { get; set; }
		public System.Collections.Generic.List<LegalAddress> legalAddresses { get; set; }
		public System.Collections.Generic.List<Head> heads { get; set; }
	}

	public class UL
	{
		public string kpp { get; set; }
		public string okpo { get; set; }
		public string okato { get; set; }
		public string okfs { get; set; }
		public string oktmo { get; set; }
		public string okogu { get; set; }
		public string okopf { get; set; }
		public string opf { get; set; }
		public LegalName legalName { get; set; }
		public LegalAddress legalAddress { get; set; }
		public System.Collections.Generic.List<Branch> branches { get; set; }
		public Status status { get; set; }
		public string registrationDate { get; set; }
		public System.Collections.Generic.List<Head> heads { get; set; }
		public History history { get; set; }
	}

	public class Summary
	{
		public bool GreenStatements { get; set; }
	}

	public class ContactPhones
	{
		public int count { get; set; }
	}

	public class FocusJsonUl
	{
		public string inn { get; set; }
		public string ogrn { get; set; }
		public string focusHref { get; set; }
		public UL UL { get; set; }
		public BriefReport briefReport { get; set; }
		public ContactPhones contactPhones { get; set; }
	}

	public class FocusRepository
	{
		private readonly JsonServiceClient _client;

		public FocusRepository()
		{
			// Every request path is relative to this base address; one client is created per
			// repository and reused by each call.
			_client = new JsonServiceClient("https://focus-api.kontur.ru/api3/");
		}

		/// <summary>
		/// Runs the request on the thread pool. The task's result is the parsed data, an empty
		/// FocusData when the array deserializes to null, or null when any step throws. Steps that
		/// throw include a network error, a null inn, an empty array or a missing nested object
		/// such as heads.
		/// </summary>
		public Task<FocusData> GetFocusData(string key, string ogrn, string inn)
		{
			return Task.Run(() =>
			{
				try
				{
					var res = _client.Get<string>($"req?key={key}&ogrn={ogrn}&inn={inn}");
					// An inn of exactly 10 characters is parsed as a legal entity; 12 characters,
					// or any other length, is parsed as a sole trader.
					return inn.Length == 10 ? GetUl(res) : GetIp(res);
				}
				catch
				{
					return null;
				}
			});
		}

		/// <summary>
		/// Reads the first array element. fio fills Name, and it also fills ShortName through
		/// Functions.GetShortName with an "ИП " prefix. Kpp is set empty and Address stays the
		/// empty one from the constructor. A null IP or status throws, which GetFocusData turns
		/// into null.
		/// </summary>
		private static FocusData GetIp(string response)
		{
			var stream = new MemoryStream(Encoding.UTF8.GetBytes(response));
			var serializer = new Json.DataContractJsonSerializer(typeof(FocusJsonIp[]));
			var clients = serializer.ReadObject(stream) as FocusJsonIp[];
			stream.Close();

			if (clients == null) return new FocusData();

			return new FocusData
			{
				Inn = clients[0].inn,
				Ogrn = clients[0].ogrn,
				Oktmo = clients[0].IP.oktmo,
				Name = clients[0].IP.fio,
				ShortName = "ИП " + Functions.GetShortName(clients[0].IP.fio),
				FullName = "Индивидуальные предприниматели " + clients[0].IP.fio,
				Status = clients[0].IP.status.statusString,
				Kpp = "",
				Okato = clients[0].IP.okato,
				Okpo = clients[0].IP.okpo,
				Opf = clients[0].IP.opf,
				Position = "Индивидуальный предприниматель",
				InnPosition = clients[0].inn,
			};
		}

		private static FocusData GetUl(string response)
		{
			// Replace is case-sensitive and covers the whole text, values included, so a lowercase
			// "short" inside a string value changes too. Keys such as topoShortName are untouched.
			response = response.Replace("short", "Short");
			var stream = new MemoryStream(Encoding.UTF8.GetBytes(response));
			var serializer = new Json.DataContractJsonSerializer(typeof(FocusJsonUl[]));
			var clients = serializer.ReadObject(stream) as FocusJsonUl[];
			stream.Close();

			if (clients == null) return new FocusData();

			// Name, Position and InnPosition come from the first entry of heads, so an empty or
			// missing heads list throws and the whole lookup yields null.
			var focus = new FocusData
			{
				Inn = clients[0].inn,
				Ogrn = clients[0].ogrn,
				Oktmo = clients[0].UL.oktmo,
				Name = clients[0].UL.heads[0].fio,
				ShortName = clients[0].UL.legalName.Short,
				FullName = clients[0].UL.legalName.full,
				Status = clients[0].UL.status.statusString,
				Kpp = clients[0].UL.kpp,
				Okato = clients[0].UL.okato,
				Okpo = clients[0].UL.okpo,
				Opf = clients[0].UL.opf,
				Position = clients[0].UL.heads[0].position,
				InnPosition = clients[0].UL.heads[0].innfl,
			};

			focus.Address.ZipCode = clients[0].UL.legalAddress.parsedAddressRF.zipCode;
			// Region is built without a null check, so a response without regionName throws. City,
			// street and house below are optional, and each joins topoShortName and topoValue with
			// a space: "г" and "Москва" give "г Москва".
			focus.Address.Region = clients[0].UL.legalAddress.parsedAddressRF.regionName.topoShortName +
			                       " " + clients[0].UL.legalAddress.parsedAddressRF.regionName.topoValue;
			if (clients[0].UL.legalAddress.parsedAddressRF.city != null)
			{
				focus.Address.Town = clients[0].UL.legalAddress.parsedAddressRF.city.topoShortName +
				                     " " + clients[0].UL.legalAddress.parsedAddressRF.city.topoValue;
			}

			if (clients[0].UL.legalAddress.parsedAddressRF.street != null)
			{
				focus.Address.Street = clients[0].UL.legalAddress.parsedAddressRF.street.topoShortName +
				                       " " + clients[0].UL.legalAddress.parsedAddressRF.street.topoValue;
			}
			if (clients[0].UL.legalAddress.parsedAddressRF.house != null)
			{
				focus.Address.House = clients[0].UL.legalAddress.parsedAddressRF.house.topoShortName +
				                      " " + clients[0].UL.legalAddress.parsedAddressRF.house.topoValue;
			}
			return focus;
		}
	}
}
