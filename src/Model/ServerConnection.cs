/*
 * Sends login credentials to the API through one JSON client built in the constructor, and returns
 * the reply's token as a string.
 */
using System.Threading.Tasks;
using Quaratra.Model.DTO;
using ServiceStack;

namespace Quaratra.Model
{
	public class ServerConnection
	{
          private readonly JsonServiceClient _client;

        public ServerConnection()
        {
            _client =
                new JsonServiceClient("http://api.example/v1/site/create?expand=users");
        }

        /// <summary>
        /// Blocks on the post's Result inside Task.Run, so the caller's thread is not held while it
        /// waits. Any exception from the request or from reading the token gives an empty string
        /// instead of a faulted task.
        /// </summary>
        public Task<string> Login(string name, string password)
        {
            return Task.Run(() =>
            {
                try
                {
                    return _client.PostAsync(new LoginDto {username = name, password = password})
                        .Result.token;
                }
                catch
                {
                    return "";
                }
            });
        }
	}
}
