/*
 * Maps a client_comments row, and keeps Text non-null from construction so that the field-by-field
 * comparison can call Text.Equals.
 */
using System;
using Quaratra.Tools;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("client_comments")]
	public class Comment
	{
		[Alias("id")]
		public int Id { get; set; }

		[Alias("client_id")]
		public int ClientId { get; set; }

		[Alias("user_id")]
		public int UserId { get; set; }

		[Alias("text")]
		public string Text { get; set; }

		[Alias("date_cre")]
		public DateTime DateCreate { get; set; }

		[Alias("is_deleted")]
		public bool IsDeleted { get; set; }

		/// <summary>
		/// Text starts as "" because Equals calls Text.Equals, which would throw on a null Text.
		/// </summary>
		public Comment()
		{
			Text = "";
		}
		/// <summary>
		/// Copies all six columns; Text is passed through GetNonNull from Quaratra.Tools.
		/// </summary>
		public Comment(Comment comment)
		{
			Id = comment.Id;
			ClientId = comment.ClientId;
			UserId = comment.UserId;
			Text = comment.Text.GetNonNull();
			DateCreate = comment.DateCreate;
			IsDeleted = comment.IsDeleted;
		}

		/// <summary>
		/// Returns false at the first field that differs. Text is compared ordinally and DateCreate
		/// by ticks, so two times one tick apart are unequal.
		/// </summary>
		public bool Equals(Comment comment)
		{
			if (Id != comment.Id) return false;
			if (ClientId != comment.ClientId) return false;
			if (UserId != comment.UserId) return false;
			if (Text.Equals(comment.Text) == false) return false;
			if (DateCreate.Equals(comment.DateCreate) == false) return false;
			if (IsDeleted != comment.IsDeleted) return false;
			return true;
		}
	}
}
