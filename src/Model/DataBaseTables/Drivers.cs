/*
 * Maps a drivers row: a driver linked to a client by ClientId, with name parts, passport and
 * license text columns, the creating user's id and a creation time.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("drivers")]
	public class Drivers
	{
		[Alias("id")]
		public int Id { get; set; }
		[Alias("client_id")]
		public int ClientId { get; set; }
		[Alias("name")]
		public string Name { get; set; }
		[Alias("surname")]
		public string SurName { get; set; }
		[Alias("patron")]
		public string Patron { get; set; }
		[Alias("passport")]
		public string Passport { get; set; }
		/// <summary>
		/// Face and Home map to passport_face and passport_home, which differ from the property
		/// names; queries written against the properties must use these names.
		/// </summary>
		[Alias("passport_face")]
		public string Face { get; set; }
		[Alias("passport_home")]
		public string Home { get; set; }
		[Alias("license")]
		public string License { get; set; }
		[Alias("license_face")]
		public string LicenseFace { get; set; }
		[Alias("license_back")]
		public string LicenseBack { get; set; }
		[Alias("user")]
		public int User { get; set; }
		[Alias("date_create")]
		public DateTime DateCreate { get; set; }
	}
}
