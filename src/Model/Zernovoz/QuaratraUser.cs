/*
 * Maps a quaratra_users row that pairs this system's user id with a Quaratra user id and an int
 * status.
 */
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.Zernovoz
{
	[Alias("quaratra_users")]
	public class QuaratraUser
	{
		[Alias("id")]
		public int Id { get; set; }

		[Alias("this_user_id")]
		public int UserId { get; set; }

		[Alias("quaratra_user_id")]
		public int QuaratraId { get; set; }

		[Alias("quaratra_status")]
		public int Status { get; set; }
	}
}
