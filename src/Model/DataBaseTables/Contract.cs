/*
 * Maps a contracts row, with a copy constructor and a comparison that both cover only Id, Date,
 * User, ClientId and Type.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("contracts")]
	public class Contract
	{
		[Alias("id")]
		public int Id { get; set; }

		[Alias("date")]
		public DateTime Date { get; set; }

		[Alias("user_id")]
		public int User { get; set; }

		[Alias("client_id")]
		public int ClientId { get; set; }

		[Alias("type")]
		public int Type { get; set; }

		[Alias("date_send")]
		public DateTime DateSend { get; set; }


		/// <summary>
		/// The alias spelling has to match the database column name, not the property name.
		/// </summary>
		[Alias("date_recieved")]
		public DateTime DateReceived { get; set; }


		public Contract()
		{ }

		/// <summary>
		/// DateSend and DateReceived are not copied and keep DateTime's default in the new object.
		/// </summary>
		public Contract(Contract contract)
		{
			Id = contract.Id;
			Date = contract.Date;
			User = contract.User;
			ClientId = contract.ClientId;
			Type = contract.Type;
		}

		/// <summary>
		/// The send and receive dates are not compared, so two contracts that differ only there
		/// compare equal.
		/// </summary>
		public bool Equals(Contract contract)
		{
			if (Id != contract.Id) return false;
			if (Date.Equals(contract.Date) == false) return false;
			if (User != contract.User) return false;
			if (ClientId != contract.ClientId) return false;
			if (Type != contract.Type) return false;
			return true;
		}

	}
}
