/*
 * Maps rows of the contact_types table to objects holding an id and name.
 */
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
    [Alias("contact_types")]
    public class ContactType
    {
        [Alias("id")]
        public int Id { get; set; }

        [Alias("name")]
        public string Name { get; set; }
    }
}
