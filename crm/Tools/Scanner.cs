using System.IO;

namespace Quaratra.Tools
{
    /// <summary>One page at a time from a WIA scanner: the one chosen by Configuration, else WIA's own choice.</summary>
    public class Scanner
    {
        private const string Jpeg = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
        private WIA.Device _device;

        public void Configuration()
        {
            _device = new WIA.CommonDialog().ShowSelectDevice(WIA.WiaDeviceType.ScannerDeviceType, true);
        }

        /// <summary>The scanned page as a JPEG stream; null when the scan is cancelled.</summary>
        public Stream MemScan()
        {
            var dialog = new WIA.CommonDialog();
            var image = _device == null
                ? dialog.ShowAcquireImage(WIA.WiaDeviceType.ScannerDeviceType, WIA.WiaImageIntent.ColorIntent, WIA.WiaImageBias.MaximizeQuality, Jpeg)
                : (WIA.ImageFile)dialog.ShowTransfer(_device.Items[1], Jpeg);
            return image == null ? null : new MemoryStream((byte[])image.FileData.get_BinaryData());
        }
    }
}
