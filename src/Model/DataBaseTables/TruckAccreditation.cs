using ServiceStack.DataAnnotations;
using System;

namespace Quaratra.Model.DataBaseTables
{
    [Alias("accreditation_trucks")]
    public class TruckAccreditation
    {
        [Alias("id")]
        [PrimaryKey]
        [AutoIncrement]
        public int Id { get; set; }
        /// <summary>
        /// Идентификатор водителя
        /// </summary>
        [Alias("driver_id")]
        public long DriverId { get; set; }
        /// <summary>
        /// ИНН юр лица владеющего транспортом
        /// </summary>
        [Alias("owner_inn")]
        public string OwnerInn { get; set; }
        /// <summary>
        /// TID метка пишется сюда при записи хастоянной метки
        /// </summary>
        [Alias("tag_tid")]
        public string TagTid { get; set; }
        /// <summary>
        /// Признак единоразовой NFC авторизации
        /// </summary>
        [Alias("nfc")]
        public bool Nfc { get; set; }
        /// <summary>
        /// Дата создания записи об автомобиле, использоется для очередности
        /// </summary>
        [Alias("creation_date")]
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// СТС лицевая сторона
        /// </summary>
        [Alias("sts_face")]
        public string StsFace { get; set; }
        /// <summary>
        /// СТС обратная сторона
        /// </summary>
        [Alias("sts_back")]
        public string StsBack { get; set; }
        /// <summary>
        /// Признак архивной записи
        /// </summary>
        [Alias("delete")]
        public bool Delete { get; set; }
        /// <summary>
        /// Гос. номер транспорта, вынесен отдельным полем для ускорения поиска в базе.
        /// </summary>
        [Alias("plate")]
        public string TruckPlate { get; set; }

        /// <summary>
        /// Defaults the string fields to empty so later comparisons and writes do not meet null;
        /// CreationDate and StsFace stay unset.
        /// </summary>
        public TruckAccreditation()
        {
            TagTid = string.Empty;
            TruckPlate = string.Empty;
            OwnerInn = string.Empty;
            DriverId = 0;
            Delete = false;
        }
    }

    /// <summary>
    /// Archive copy of an accreditation row, kept in its own table with the time it was removed.
    /// </summary>
    [Alias("accreditation_trucks_deleted")]
    public class TruckAccreditationDeleted : TruckAccreditation 
    {
        [Alias("delete_date")]
        public DateTime DeleteDate { get; set; }

        /// <summary>
        /// Copies every field except Id and Delete, so the archive row gets its own key and Delete
        /// stays false from the base constructor. DeleteDate is not set here and must be filled in
        /// by the caller before the row is saved.
        /// </summary>
        public TruckAccreditationDeleted(TruckAccreditation truck)
        {
            CreationDate = truck.CreationDate;
            DriverId = truck.DriverId;
            Nfc = truck.Nfc;
            OwnerInn = truck.OwnerInn;
            TruckPlate = truck.TruckPlate;
            TagTid = truck.TagTid;
            StsFace = truck.StsFace;
            StsBack = truck.StsBack;
        }
    }
}
