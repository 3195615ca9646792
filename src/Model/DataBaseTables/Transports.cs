/*
 * Maps a row of the transports table. Each vehicle belongs to a client through ClientId and has
 * truck and owner flags, a plate, and string values for both sides of the vehicle registration
 * certificate. User and DateCreate record the user id and the time the row was created.
 */
using ServiceStack.DataAnnotations;
using System;

namespace Quaratra.Model.DataBaseTables
{
    [Alias("transports")]
    public class Transports
    {
        [Alias("id")]
        public int Id { get; set; }

        [Alias("client_id")]
        public int ClientId { get; set; }

        [Alias("is_truck")]
        public bool IsTruck { get; set; }

        [Alias("is_owner")]
        public bool IsOwner { get; set; }

        [Alias("plate")]
        public string Plate { get; set; }

        [Alias("sts_face")]
        public string StsFace { get; set; }

        [Alias("sts_back")]
        public string StsBack { get; set; }

        [Alias("base")]
        public string Base { get; set; }

        /// <summary>
        /// An integer user id kept as a plain int column, with no link to Users declared here.
        /// </summary>
        [Alias("user")]
        public int User { get; set; }

        [Alias("date_create")]
        public DateTime DateCreate { get; set; }
    }
}
