/*
 * Login reply that holds a token and a list of users.
 */
using System.Collections.Generic;

namespace Quaratra.Model.DTO
{
	public class LoginResponse
	{
        public string token { get; set; }
        public List<User> users { get; set; }
	}
}
