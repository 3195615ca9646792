/*
 * Maps one row of the clients table through ServiceStack aliases, and adds a field copy and a
 * value comparison.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("clients")]
	public class Clients
	{
		[Alias("id")]
		public int Id { get; set; }

		[Alias("status_id")]
		public int Status { get; set; }

		[Alias("legal_form")]
		public int LegalForm { get; set; }

		[Alias("contract")]
		public bool IsContract { get; set; }

		[Alias("phone")]
		public string Phone { get; set; }

		[Alias("date_create")]
		public DateTime DateCreate { get; set; }

		public Clients()
		{ }

		/// <summary>
		/// Copies Id, Status, LegalForm, IsContract and Phone; DateCreate is not assigned, so the
		/// copy keeps DateTime's default.
		/// </summary>
		public Clients(Clients client)
		{
			Id = client.Id;
			Status = client.Status;
			LegalForm = client.LegalForm;
			IsContract = client.IsContract;
			Phone = client.Phone;
		}

		/// <summary>
		/// Overload rather than an override of object.Equals, so collections do not use it;
		/// compares the five copied fields and throws on a null argument.
		/// </summary>
		public bool Equals(Clients yClient)
		{
			return (Id == yClient.Id &&
					Status == yClient.Status &&
					LegalForm == yClient.LegalForm &&
					IsContract == yClient.IsContract &&
					string.Equals(Phone, yClient.Phone));
		}
	}
}
