namespace Quaratra.Tools.Scanner2
{
    /// <summary>
    /// WIA properties for scanner devices, as well
    /// as some #define's that are used for sound whyle
    /// scanning documents, these are devined in wiadef.h
    /// </summary>
    public class WIA_PROPERTIES
    {
        public const uint WIA_RESERVED_FOR_NEW_PROPS = 1024;
        public const uint WIA_DIP_FIRST = 2;
        public const uint WIA_DPA_FIRST = WIA_RESERVED_FOR_NEW_PROPS + WIA_DIP_FIRST;
        public const uint WIA_DPC_FIRST = WIA_RESERVED_FOR_NEW_PROPS + WIA_DPA_FIRST;

        /// <summary>
        /// Worked values: DPA_FIRST = 1026, DPC_FIRST = 2050 and DPS_FIRST = 3074, so
        /// HANDLING_STATUS = 3087 and HANDLING_SELECT = 3088.
        /// </summary>
        public const uint WIA_DPS_FIRST = WIA_RESERVED_FOR_NEW_PROPS + WIA_DPC_FIRST;

        public const uint WIA_DPS_DOCUMENT_HANDLING_STATUS = WIA_DPS_FIRST + 13;
        public const uint WIA_DPS_DOCUMENT_HANDLING_SELECT = WIA_DPS_FIRST + 14;
    }
}
