namespace Quaratra.Tools.Scanner2
{
    /// <summary>
    ///     WIA properties for scanner devices, as well
    ///     as some #define's that are used for sound whyle
    ///     scanning documents, these are devined in wiadef.h
    /// </summary>
    public class WIA_DPS_DOCUMENT_HANDLING_STATUS
    {
        /// <summary>
        /// Status bits combine, so 0x021 means FEED_READY together with PAPER_JAM.
        /// </summary>
        public const int FEED_READY = 0x001;
        public const int FLAT_READY = 0x002;
        public const int DUP_READY = 0x004;
        public const int FLAT_COVER_UP = 0x008;
        public const int PATH_COVER_UP = 0x010;
        public const int PAPER_JAM = 0x020;
    }
}
