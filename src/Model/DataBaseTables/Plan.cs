/*
 * Maps a plan row: a start date and four int parts, with no logic.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("plan")]
	public class Plan
	{
		[Alias("id")]
		public int Id { get; set; }
		[Alias("date_begin")]
		public DateTime DateBegin { get; set; }
		[Alias("part_0")]
		public int Part0 { get; set; }
		[Alias("part_1")]
		public int Part1 { get; set; }
		[Alias("part_2")]
		public int Part2 { get; set; }
		[Alias("part_3")]
		public int Part3 { get; set; }
	}
}
