/*
 * Maps a clients_deleted row, which has the same columns as Clients plus RealId, an int column
 * separate from this table's own Id; there is no logic.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("clients_deleted")]
	public class ClientsDel
	{
		[Alias("id")]
		public int Id { get; set; }

		[Alias("real_id")]
		public int RealId { get; set; }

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
	}
}
