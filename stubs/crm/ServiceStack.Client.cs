// Stand-in for the ServiceStack client (ServiceStack.Client / ServiceStack.Interfaces, not served
// here): JsonServiceClient.Get<string> returns the raw body of a GET, PostAsync posts the request
// DTO as JSON and reads the reply; IReturn<T> marks the reply type of a request DTO.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ServiceStack
{
    public interface IReturn<T> { }

    public class JsonServiceClient
    {
        private readonly string _baseUrl;

        public JsonServiceClient(string baseUrl) { _baseUrl = baseUrl; }

        private string Url(string relativeUrl) =>
            relativeUrl == null ? _baseUrl : _baseUrl.TrimEnd('/') + "/" + relativeUrl.TrimStart('/');

        public T Get<T>(string relativeUrl)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                var body = web.DownloadString(Url(relativeUrl));
                return typeof(T) == typeof(string) ? (T)(object)body : JsonConvert.DeserializeObject<T>(body);
            }
        }

        public Task<T> PostAsync<T>(IReturn<T> request)
        {
            return Task.Run(() =>
            {
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    web.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return JsonConvert.DeserializeObject<T>(web.UploadString(_baseUrl, JsonConvert.SerializeObject(request)));
                }
            });
        }
    }
}
