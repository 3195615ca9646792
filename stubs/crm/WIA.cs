// Stand-in for WIA 2.0 (Interop.WIA, the Windows Image Acquisition COM library), with no scanner
// here: one scanner whose feeder is a folder, WIA_SCANNER_DIR or "scanner" in the working directory.
// Each transfer takes the oldest image file there (and deletes it); an empty folder is an empty
// feeder (COMException WIA_ERROR_PAPER_EMPTY) and, in the dialogs, a cancel (null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WIA
{
    /// <summary>
    /// Hands out one fixed scanner; transferring its item reads and removes a file from the feeder
    /// folder, and the dialog methods skip any UI and call that transfer directly.
    /// </summary>
    public enum WiaDeviceType { UnspecifiedDeviceType, ScannerDeviceType, CameraDeviceType, VideoDeviceType }

    public enum WiaImageIntent { UnspecifiedIntent, ColorIntent, GrayscaleIntent, TextIntent = 4 }

    public enum WiaImageBias { MinimizeSize = 65536, MaximizeQuality = 131072 }

    public class Property
    {
        public int PropertyID { get; set; }
        public object Value { get; set; }
    }

    /// <summary>A WIA collection: indexed from 1.</summary>
    public class Collection<T> : List<T>
    {
        public new T this[int index] => base[index - 1];
    }

    public class DeviceInfo
    {
        public string DeviceID => "FolderScanner";
        public Device Connect() => new Device();
    }

    public class DeviceManager
    {
        public Collection<DeviceInfo> DeviceInfos { get; } = new Collection<DeviceInfo> { new DeviceInfo() };
    }

    public class Device
    {
        public string DeviceID => "FolderScanner";
        /// <summary>
        /// Always empty, unlike WIA, where a device lists its properties, so code that reads or
        /// sets scanner settings finds none here.
        /// </summary>
        public Collection<Property> Properties { get; } = new Collection<Property>();
        public Collection<Item> Items { get; } = new Collection<Item> { new Item() };
    }

    public class Item
    {
        private static string Feeder => Environment.GetEnvironmentVariable("WIA_SCANNER_DIR") ?? "scanner";

        /// <summary>
        /// formatId is ignored: the file's bytes come back as stored, while WIA converts them to
        /// the requested format.
        /// </summary>
        public object Transfer(string formatId = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}")
        {
            var next = Directory.Exists(Feeder) ? Directory.GetFiles(Feeder).OrderBy(File.GetLastWriteTime).FirstOrDefault() : null;
            if (next == null) throw new COMException("Paper empty", unchecked((int)0x80210003));
            var data = File.ReadAllBytes(next);
            File.Delete(next);
            return new ImageFile { FileData = new Vector(data) };
        }
    }

    public class ImageFile
    {
        public Vector FileData { get; set; }
    }

    public class Vector
    {
        private readonly byte[] _data;
        public Vector(byte[] data) { _data = data; }
        public object get_BinaryData() => _data;
    }

    public class CommonDialog
    {
        public Device ShowSelectDevice(WiaDeviceType deviceType = WiaDeviceType.UnspecifiedDeviceType, bool alwaysSelectDevice = false, bool cancelError = false) => new Device();

        public Collection<Item> ShowSelectItems(Device device, WiaImageIntent intent = WiaImageIntent.UnspecifiedIntent,
            WiaImageBias bias = WiaImageBias.MaximizeQuality, bool singleSelect = true, bool useCommonUI = true, bool cancelError = false) => device.Items;

        public object ShowTransfer(Item item, string formatId = "{00000000-0000-0000-0000-000000000000}", bool cancelError = false)
        {
            try { return item.Transfer(formatId); }
            catch (COMException) { return null; }
        }

        public ImageFile ShowAcquireImage(WiaDeviceType deviceType = WiaDeviceType.UnspecifiedDeviceType, WiaImageIntent intent = WiaImageIntent.UnspecifiedIntent,
            WiaImageBias bias = WiaImageBias.MaximizeQuality, string formatId = "{00000000-0000-0000-0000-000000000000}") =>
            (ImageFile)ShowTransfer(new Item(), formatId);
    }
}
