/*
 * Holds one plan row as display strings plus an All value and an Index, with no logic.
 */
namespace Quaratra.Model.Focus
{
	public class PlanItem
	{
		public string Date { get; set; }
		public string Part0 { get; set; }
		public string Part1 { get; set; }
		public string Part2 { get; set; }
		public string Part3 { get; set; }
		public string All { get; set; }
		public int Index { get; set; }
	}
}
