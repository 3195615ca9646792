/*
 * Maps a row of clients_document_scan: the raw bytes of one scanned image, tied to a client, with
 * an integer type code and a creation time.
 */
using ServiceStack.DataAnnotations;
using System;

namespace Quaratra.Model.DataBaseTables
{
    [Alias("clients_document_scan")]
    public class ImageStorage
    {
        [Alias("id")]
        public int Id { get; set; }

        [Alias("client_id")]
        public int ClientId { get; set; }

        [Alias("image_type")]
        public int Type { get; set; }

        [Alias("content")]
        public byte[] Content { get; set; }

        [Alias("date_create")]
        public DateTime DateCreate { get; set; }
    }
}
