/*
 * Stores and fetches photos through an HTTP server whose base address is read from configuration
 * in the constructor. Saving encodes an image as JPEG, gzip-compresses it and posts it as JSON
 * with a name, generating a GUID name when none is given. Loading posts the name, turns the
 * response text into bytes and tries to gunzip them, keeping the raw bytes when that fails. Each
 * request runs inside Task.Run, and most failures become a placeholder result (a small bitmap,
 * null or "error") instead of an exception. Finished loads are announced through EndLoading, and
 * failed saves through EndSave.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using PhotoStorage;
using ServiceStack;
using Image = System.Drawing.Image;

namespace Quaratra.Model
{
    public class PhotoRepository
    {
        /// <summary>
        /// Base address from the "PhotoServer" app setting; endpoint names are appended to it with
        /// no separator added, so it is used as a plain prefix.
        /// </summary>
        private readonly string _server;

        public delegate void NewPhoto(Bitmap bmp, PhotoType target);

        public delegate void SavedPhoto(string result);

        /// <summary>
        /// LoadPhoto raises this with the repository as sender and the bitmap as argument, while
        /// LoadBytesFromServer passes the byte array as both sender and argument.
        /// </summary>
        public event EventHandler<object> EndLoading;
        /// <summary>
        /// Raised only from SaveFile's failure path, with the error message.
        /// </summary>
        public event SavedPhoto EndSave;

        public PhotoRepository()
        {
            _server = ConfigurationManager.AppSettings["PhotoServer"];
        }

        public async Task<Bitmap> LoadPhoto(string name)
        {
            // An empty name or an empty result returns a 1x1 bitmap without raising EndLoading.
            if (name.IsNullOrEmpty())
                return new Bitmap(1, 1);
            var loaded = await Load(name);
            if (loaded == null || loaded.Length == 0)
                return new Bitmap(1, 1);

            byte[] photoBytes;

            // Save stores gzip data, but input that is not gzip makes Decompress throw, so such
            // data is still loaded as it is.
            try
            {
                photoBytes = Decompress(loaded);
            }
            catch
            {
                photoBytes = loaded;
            }


            var bmp = ByteArrayConverter(photoBytes);

            EndLoading?.Invoke(this, bmp);

            return bmp;
        }

        /// <summary>
        /// There is no null check here: a null result from Load makes Decompress throw, so null is
        /// both returned and passed to EndLoading.
        /// </summary>
        public async Task<byte[]> LoadBytesFromServer(string name)
        {
            var loaded = await Load(name);
            byte[] photoBytes;

            try
            {
                photoBytes = Decompress(loaded);
            }
            catch
            {
                photoBytes = loaded;
            }

            EndLoading?.Invoke(photoBytes, photoBytes);

            return photoBytes;
        }

        /// <summary>
        /// Posts {"name": ...} to get-bytes.php and yields null on an empty body or on any
        /// exception, which is written to the console.
        /// </summary>
        private Task<byte[]> Load(string name)
        {
            return Task.Run(() =>
            {
                try
                {
                    var webrequest = (HttpWebRequest) WebRequest.Create(_server + "get-bytes.php/");
                    webrequest.ContentType = "application/json";
                    webrequest.Method = "POST";

                    var jsonStream = new StreamWriter(webrequest.GetRequestStream());
                    var json = JsonConvert.SerializeObject(new LoadFileDto {Name = name});
                    jsonStream.Write(json);
                    jsonStream.Flush();
                    jsonStream.Close();

                    // Disposed at the end of the call, which frees the connection (Mono keeps it until then).
                    using var httpResponse = (HttpWebResponse) webrequest.GetResponse();
                    var streamReader = new StreamReader(httpResponse.GetResponseStream());
                    var result = streamReader.ReadToEnd();

                    if (result.IsNullOrEmpty()) return null;
                    // The body is treated as base64 text: wrapping it as a JSON string lets
                    // Json.NET convert it to byte[], and "file" matches File case-insensitively.
                    // For example, the body AAE= becomes {"file":"AAE="}, which gives the bytes
                    // 0x00 0x01.
                    return
                        JsonConvert.DeserializeObject<LoadedFileDto>("{\"file\":\"" + result + "\"}")
                            .File;
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return null;
                }
            });
        }

        /// <summary>
        /// The server reply only goes to the console, and the name is returned whatever SaveFile
        /// reports.
        /// </summary>
        public async Task<string> Save(Image img, string name = "")
        {
            var bytes = ImageToByte(img);
            var file = Compress(bytes);
            if (name == "")
                name = Guid.NewGuid().ToString();
            Console.WriteLine(await SaveFile(file, name));

            return name;
        }

        /// <summary>
        /// Unlike Save, the bytes are compressed as given, with no image encoding.
        /// </summary>
        public async Task<string> SaveBytes(byte[] bytes, string name = "")
        {
            if (name == "")
                name = Guid.NewGuid().ToString();

            var file = Compress(bytes);
            Console.WriteLine(await SaveFile(file, name));

            return name;
        }

        private byte[] Compress(byte[] bytes)
        {
            using (var msi = new MemoryStream())
            {
                // The GZipStream must be disposed before ToArray so that its final block and
                // footer are written into msi.
                using (var gs = new GZipStream(msi, CompressionMode.Compress))
                {
                    gs.Write(bytes, 0, bytes.Length);
                }
                bytes = msi.ToArray();
            }
            return bytes;
        }


        /// <summary>
        /// Throws on input that is not gzip, and both load methods rely on that to spot
        /// uncompressed data.
        /// </summary>
        private byte[] Decompress(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                    gs.CopyTo(mso);

                return mso.ToArray();
            }
        }

        private Task<string> SaveFile(byte[] file, string name)
        {
            return Task.Run(() =>
            {
                try
                {
                    // The byte[] File property is serialized by Json.NET as a base64 string.
                    var webrequest = (HttpWebRequest) WebRequest.Create(_server + "set-bytes.php/");
                    webrequest.ContentType = "application/json";
                    webrequest.Method = "POST";

                    var jsonStream = new StreamWriter(webrequest.GetRequestStream());
                    var json = JsonConvert.SerializeObject(new SaveFileDto {Name = name, File = file});
                    jsonStream.Write(json);
                    jsonStream.Flush();
                    jsonStream.Close();

                    using var httpResponse = (HttpWebResponse) webrequest.GetResponse();
                    var streamReader = new StreamReader(httpResponse.GetResponseStream());
                    return streamReader.ReadToEnd();
                }
                catch (Exception e)
                {
                    // Runs on a thread-pool thread, so the message box is shown off the UI thread.
                    MessageBox.Show("Error: " + e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    EndSave?.Invoke("Error: " + e.Message);
                    // Callers get "error" instead of an exception, after EndSave has been raised.
                    return "error";
                }
            });
        }

        private static byte[] ImageToByte(Image img)
        {
            // A null image is saved as a blank 1x1 JPEG.
            if (img == null)
                img = new Bitmap(1, 1);
            // The temporary file goes in the current directory, named from the current millisecond
            // plus a random number. It is deleted right after being read back.
            var tempName = DateTime.Now.Millisecond + new Random().Next().ToString() + ".jpg";
            var bp = new Bitmap(img);
            bp.Save(tempName, ImageFormat.Jpeg);
            var bt = File.ReadAllBytes(tempName);
            File.Delete(tempName);
            return bt;
        }

        private static Bitmap ByteArrayConverter(byte[] bt)
        {
            // The stream is left open because a GDI+ Bitmap built from a stream needs that stream
            // for its whole lifetime.
            var ms = new MemoryStream(bt);
            return new Bitmap(ms);
        }

        public void Delete(string name)
        {
            // Fire-and-forget: the task is not returned, so callers cannot await it or see its
            // exceptions.
            Task.Run(() =>
            {
                var webrequest = (HttpWebRequest) WebRequest.Create(_server + "delete-bytes.php/");
                webrequest.ContentType = "application/json";
                webrequest.Method = "POST";

                var jsonStream = new StreamWriter(webrequest.GetRequestStream());
                var json = JsonConvert.SerializeObject(new LoadFileDto {Name = name});
                jsonStream.Write(json);
                jsonStream.Flush();
                jsonStream.Close();

                using var httpResponse = (HttpWebResponse) webrequest.GetResponse();
                var streamReader = new StreamReader(httpResponse.GetResponseStream());
                streamReader.ReadToEnd();
            });
        }

        /// <summary>
        /// Posts name, type and the date as yyyyMMdd to get.php, and the reply is not gunzipped. A
        /// reply containing "No such file" or any failure yields a 10x10 bitmap.
        /// </summary>
        public Task<Bitmap> LoadFromAccr(string name, string type, DateTime date)
        {
            return Task.Run(() =>
            {
                Bitmap bitmap;
                try
                {
                    var webrequest = (HttpWebRequest) WebRequest.Create(_server + "get.php/");
                    webrequest.ContentType = "application/json";
                    webrequest.Method = "POST";

                    var jsonStream = new StreamWriter(webrequest.GetRequestStream());
                    var json = JsonConvert.SerializeObject(new PhotoDto
                    {
                        Name = name,
                        Date = date.ToString("yyyyMMdd"),
                        Type = type
                    });
                    jsonStream.Write(json);
                    jsonStream.Flush();
                    jsonStream.Close();

                    var httpResponse = (HttpWebResponse) webrequest.GetResponse();
                    var streamReader = new StreamReader(httpResponse.GetResponseStream());
                    var result = streamReader.ReadToEnd();

                    if (result.Contains("No such file"))
                        bitmap = new Bitmap(10, 10);
                    else
                    {
                        bitmap = ByteArrayConverter(JsonConvert.DeserializeObject<LoadPhotoDto>(result).Photo);
                    }
                }
                catch (Exception e)
                {
                    bitmap = new Bitmap(10, 10);
                    Console.WriteLine(e);
                }

                return bitmap;
            });
        }
    }

    /// <summary>
    /// DataMember names give the lowercase "name" and "file" keys that Json.NET writes for
    /// DataContract types.
    /// </summary>
    [DataContract]
    public class SaveFileDto
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }


        [DataMember(Name = "file")]
        public byte[] File { get; set; }
    }

    /// <summary>
    /// Serves as the request body for both get-bytes.php and delete-bytes.php.
    /// </summary>
    [DataContract]
    public class LoadFileDto
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// It has no attributes, so it relies on Json.NET matching "file" to File case-insensitively.
    /// </summary>
    public class LoadedFileDto
    {
        public byte[] File { get; set; }
    }
}
