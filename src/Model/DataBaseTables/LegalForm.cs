/*
 * Maps the legal forms table, pairing each id with a short and a full name. Alias attributes give
 * the table and column names.
 */
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
    [Alias("lrgal_forms")]
    public class LegalForm
    {
        [Alias("id")]
        public int Id { get; set; }
        [Alias("name_short")]
        public string ShortName { get; set; }
        [Alias("name_full")]
        public string FullName { get; set; }
    }
}
