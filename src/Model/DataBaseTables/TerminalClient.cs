/*
 * Maps four columns of the objects table: the plate stored in num_auto, an integer status and two
 * flags, del and marta.
 */
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
    [Alias("objects")]
    public class TerminalClient
    {
        [Alias("num_auto")]
        public string Plate { get; set; }

        [Alias("status_m")]
        public int Status { get; set; }

        [Alias("del")]
        public bool IsDelete { get; set; }

        [Alias("marta")]
        public bool IsFake { get; set; }
    }
}
