/*
 * Drives a WIA scanner. On construction it makes sure a device has been chosen, storing the chosen
 * device ID as the first line of a config file, and then connects to that device. Scan transfers
 * one image, or keeps transferring while multipage is set. It hands each page out through the
 * Scanning event as a Bitmap and then raises ScanComplete. Callers subscribe to both events before
 * calling Scan, which raises them before it returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ServiceStack;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace Quaratra.Tools.Scanner2
{
    public class AdfScan
    {
        /// <summary>
        /// Relative path, so it resolves against the process's current directory. Its first line
        /// holds the device ID that LoadConfig matches.
        /// </summary>
        public const string Config = "scanner2.cfg";

        private WIA.Device _scanDevice;
        /// <summary>
        /// Set only by Configuration; when null, Scan falls back to the device's first item.
        /// </summary>
        private WIA.Item _scannerItem;
        private Dictionary<string, object> _defaultDeviceProp;

        /// <summary>
        /// Order matters: CheckConfig may create the file through the selection dialogs before
        /// LoadConfig reads it.
        /// </summary>
        public AdfScan()
        {
            CheckConfig();
            LoadConfig();
        }

        public void CheckConfig()
        {
            if (!File.Exists(Config))
                Configuration();
        }

        public event EventHandler<WiaImageEventArgs> Scanning;
        public event EventHandler ScanComplete;

        private void LoadConfig()
        {
            var confs = new string[0];
            try
            {
                confs = File.ReadAllLines(Config);
            }
            catch
            {
                MessageBox.Show("Программа сканирования не была настроена и будет закрыта",
                    "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Reached when the file is still missing, for example after the user cancelled the
                // device dialog in CheckConfig. The whole process ends here.
                System.Environment.Exit(0);
            }
            try
            {
                // An empty file gives null here, which matches no device and leads to the
                // configuration dialog below.
                var sid = confs.FirstOrDefault();
                var dm = new WIA.DeviceManager();
                foreach (WIA.DeviceInfo @devinfo in dm.DeviceInfos)
                {
                    if (devinfo.DeviceID == sid)
                    {
                        _scanDevice = devinfo.Connect();
                        return;
                    }
                }
                // Can already be non-null when CheckConfig chose a device earlier in this run, and
                // then no second dialog opens.
                if (_scanDevice == null)
                {
                    Configuration();
                }
            }
            catch (Exception x)
            {
                MessageBox.Show(
                    "Сканер из конфигурации не найден или какая-то другая ошибка загрузки файла конфигурации. Удалите его, чтобы повторить настройку.\n"
                    + ("Ошибка: " + x.Message));
            }
        }

        private void Configuration()
        {
            try
            {
                // запросить выбор сканера
                var dialog = new WIA.CommonDialog();
                _scanDevice = dialog.ShowSelectDevice(WIA.WiaDeviceType.ScannerDeviceType, true);
                if (_scanDevice == null)
                    return;
                var item = dialog.ShowSelectItems(_scanDevice, WIA.WiaImageIntent.UnspecifiedIntent,
                    WIA.WiaImageBias.MaximizeQuality);
                if (item.Count < 1)
                    return;
                // WIA collections are 1-based, so this is the first selected item.
                _scannerItem = item[1];
                SaveProp(_scanDevice.Properties, ref _defaultDeviceProp);

                // Written only after both dialogs succeed; a cancel leaves any existing file
                // untouched.
                SaveConfig();
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message, "Интерфейс сканера не доступен");
            }
        }

        /// <summary>
        /// Scans one page, or with multipage every page in the feeder until it reports empty,
        /// raising Scanning for each page and then ScanComplete.
        /// </summary>
        public void Scan(bool multipage)
        {
            var item = _scannerItem ?? _scanDevice.Items[1];
            try
            {
                do
                {
                    // Each call pulls one page from the item. With multipage set, the loop's only
                    // exit is an exception.
                    var file = (WIA.ImageFile)item.Transfer("{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}");
                    Scanning?.Invoke(this, new WiaImageEventArgs(new Bitmap(new MemoryStream((byte[])file.FileData.get_BinaryData()))));
                } while (multipage);
            }
            catch (System.Runtime.InteropServices.COMException x) when (x.ErrorCode == unchecked((int)0x80210003))
            {
            }
            // Only that one COM error code is swallowed and ends the loop normally. Any other
            // exception leaves Scan without raising ScanComplete.
            ScanComplete?.Invoke(this, EventArgs.Empty);
        }

        private void SaveConfig()
        {
            var confs = new List<string> {_scanDevice.DeviceID};
            File.WriteAllLines(Config, confs.ToArray());
        }

        /// <summary>
        /// Creates the dictionary on first use, keyed by the property ID as text; a repeated ID
        /// overwrites the earlier value.
        /// </summary>
        private static void SaveProp(IEnumerable props, ref Dictionary<string, object> dic)
        {
            if (dic == null) dic = new Dictionary<string, object>();
            foreach (WIA.Property prop in props)
            {
                var name = prop.PropertyID.ToString();
                var val = prop.Value;
                dic[name] = val;
            }
        }
    }

    public class WiaImageEventArgs : EventArgs
    {
        public WiaImageEventArgs(Image img)
        {
            ScannedImage = img;
        }

        public Image ScannedImage { get; private set; }
    }
}
