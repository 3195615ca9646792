/*
 * Maps rows of the contacts table to properties. Each Alias gives the column name the ORM reads
 * and writes instead of the property name.
 */
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("contacts")]
	public class Contacts
	{
		[Alias("id")]
		public int Id { get; set; }

		[Alias("phone")]
		public string Phone { get; set; }

		[Alias("type")]
		public int Type { get; set; }

		[Alias("client_id")]
		public int ClientId { get; set; }

		/// <summary>
		/// This alias keeps the column name capitalised exactly as "Name".
		/// </summary>
		[Alias("Name")]
		public string Name { get; set; }

		[Alias("surname")]
		public string SurName { get; set; }

		[Alias("patron")]
		public string Patron { get; set; }

		[Alias("email")]
		public string Email { get; set; }

		[Alias("plate")]
		public string Plate { get; set; }
	}
}
