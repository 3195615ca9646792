namespace Quaratra.Tools.Scanner2
{
    /// <summary>
    ///     WIA properties for scanner devices, as well
    ///     as some #define's that are used for sound whyle
    ///     scanning documents, these are devined in wiadef.h
    /// </summary>
    public class WIA_DPS_DOCUMENT_HANDLING_SELECT
    {
        /// <summary>
        /// Each flag is a distinct power of two, so flags combine with | and are tested with &amp;.
        /// For example, FEEDER | DUPLEX = 0x005.
        /// </summary>
        public const int FEEDER = 0x001;
        public const int FLATBED = 0x002;
        public const int DUPLEX = 0x004;
        public const int FRONT_FIRST = 0x008;
        public const int BACK_FIRST = 0x010;
        public const int FRONT_ONLY = 0x020;
        public const int BACK_ONLY = 0x040;
        public const int NEXT_PAGE = 0x080;
        public const int PREFEED = 0x100;
        public const int AUTO_ADVANCE = 0x200;
    }
}
