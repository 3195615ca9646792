/*
 * Maps a clients_document_scan2 row, which links a client to a stored photo file name, an int
 * image type and a creation time.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("clients_document_scan2")]
	public class ImageStorageV2
	{
		[Alias("id")]
		public int Id { get; set; }

		[Alias("client_id")]
		public int ClientId { get; set; }

		[Alias("image_type")]
		public int Type { get; set; }

		[Alias("photo_name")]
		public string PhotoName { get; set; }

		[Alias("date_create")]
		public DateTime DateCreate { get; set; }
	}
}
