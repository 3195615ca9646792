/*
 * Maps a row of the users table: the login name, the password as a string, an admin flag, creation
 * and last-login times, and display values such as short name, header text and position.
 * ShowInvoice is a per-user flag.
 */
using ServiceStack.DataAnnotations;
using System;

namespace Quaratra.Model.DataBaseTables
{
    [Alias("users")]
    public class Users
    {
        [Alias("id")]
        public int Id { get; set; }

        [Alias("name")]
        public string Name { get; set; }

        [Alias("password")]
        public string Password { get; set; }

        [Alias("is_admin")]
        public bool IsAdmin { get; set; }

        [Alias("creation_date")]
        public DateTime CreationDate { get; set; }

        /// <summary>
        /// Maps last_input_date; the property name differs from the column name.
        /// </summary>
        [Alias("last_input_date")]
        public DateTime LastDate { get; set; }

        [Alias("short_name")]
        public string ShortName { get; set; }

        [Alias("header_text")]
        public string Header { get; set; }

        [Alias("position")]
        public string Post { get; set; }

        [Alias("show_invoice")]
        public bool ShowInvoice { get; set; }
    }
}
