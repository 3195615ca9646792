/*
 * Maps one row of the contacts table to an object through ServiceStack OrmLite column aliases. The
 * copy constructor passes each of the five string columns through GetNonNull. Equals then compares
 * two contacts column by column, so copies made this way are suited to that comparison.
 */
using System;
using ServiceStack.DataAnnotations;
using ServiceStack.OrmLite;
using Quaratra.Tools;
namespace Quaratra.Model.DataBaseTables
{
    /// <summary>
    ///     таблица контактных данных
    /// </summary>
    [Alias("contacts")]
    public class Contact
    {
        /// <summary>
        ///     Id
        /// </summary>
        [Alias("id")]
        public int Id { get; set; }

        /// <summary>
        ///     тип
        /// </summary>
        [Alias("type")]
        public int Type { get; set; }

        /// <summary>
        ///     Id клиента
        /// </summary>
        [Alias("client_id")]
        public int ClientId { get; set; }

        /// <summary>
        ///     Имя
        /// </summary>
        [Alias("Name")]
        public string Name { get; set; }

        /// <summary>
        ///     Фамилия
        /// </summary>
        [Alias("surname")]
        public string SurName { get; set; }

        /// <summary>
        ///     Отчество
        /// </summary>
        [Alias("patron")]
        public string Patron { get; set; }

        /// <summary>
        ///     email
        /// </summary>
        [Alias("email")]
        public string Email { get; set; }

        /// <summary>
        ///     Номер автомобиля
        /// </summary>
        [Alias("plate")]
        public string Plate { get; set; }

        public Contact()
        {
        }

        /// <summary>
        /// Takes the source's three integer columns as they are, and the source must not be null.
        /// </summary>
        public Contact(Contact contact)
        {
            Id = contact.Id;
            Type = contact.Type;
            ClientId = contact.ClientId;
            Name = contact.Name.GetNonNull();
            SurName = contact.SurName.GetNonNull();
            Patron = contact.Patron.GetNonNull();
            Email = contact.Email.GetNonNull();
            Plate =  contact.Plate.GetNonNull();
        }
       

        /// <summary>
        /// This overloads object.Equals rather than overriding it, so collections and object-typed
        /// comparisons never call it. It returns true only when all eight columns match, using
        /// case-sensitive ordinal string comparison. yContact must be non-null, and so must this
        /// instance's five strings, or a NullReferenceException is thrown.
        /// </summary>
        public bool Equals(Contact yContact)
        {
            return Id == yContact.Id &&
                   Type == yContact.Type &&
                   ClientId == yContact.ClientId &&
                   Name.Equals(yContact.Name) &&
                   SurName.Equals(yContact.SurName) &&
                   Patron.Equals(yContact.Patron) &&
                   Email.Equals(yContact.Email) &&
                   Plate.Equals(yContact.Plate);
        }
    }
}
