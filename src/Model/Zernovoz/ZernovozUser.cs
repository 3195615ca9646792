/*
 * Maps rows of the users table to a long id and a login.
 */
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.Zernovoz
{
	[Alias("users")]
	public class ZernovozUser
	{
		[Alias("id")]
		public long Id { get; set; }

		[Alias("login")]
		public string Login { get; set; }
	}
}
