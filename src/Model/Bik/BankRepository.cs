/*
 * Looks up bank details by BIK with an HTTP GET and turns the JSON reply into a
 * BankDetailResponse, off the caller's thread.
 */
using ServiceStack;
using Quaratra.Model.Bik;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System;
using System.Text;
using System.IO;

namespace Quaratra.Model.Bik
{
    public class BankRepository
    {
        readonly JsonServiceClient _client;

        public BankRepository()
        {
            _client = new JsonServiceClient("http://www.bik-info.ru");
        }

        /// <summary>
        /// The task has three outcomes: null for a reply under 50 characters, an empty
        /// BankDetailResponse with all fields null when anything throws, and a filled one
        /// otherwise.
        /// </summary>
        public Task<BankDetailResponse> CheckBik(string bik)
        {
            return Task.Run(() =>
            {
                 try
                 {
                     // The bik is appended to the query string without escaping.
                     var response = _client.Get<string>("api.html?type=json&bik=" + bik);
                     if (response.Length < 50)
                     {
                         return null;
                     }
                     // Turns the &quot; entity into an escaped quote so the text inside values
                     // stays valid JSON.
                     response = response.Replace("&quot;", "\\\"");
                     var stream = new MemoryStream(Encoding.UTF8.GetBytes(response));
                     // BankDetailResponse has no DataContract attribute, so the serializer maps
                     // its public read/write properties by name.
                     DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(BankDetailResponse));
                     return serializer.ReadObject(stream) as BankDetailResponse;
                 }
                 catch
                 {
                     // A null reply also ends here, because reading Length on it throws.
                     return new BankDetailResponse();
                 }
            });
        }
    }
}
