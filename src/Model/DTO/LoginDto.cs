/*
 * Request body for login, answered by a LoginResponse through ServiceStack's typed client.
 */
using ServiceStack;

namespace Quaratra.Model.DTO
{
    public class LoginDto : IReturn<LoginResponse>
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
