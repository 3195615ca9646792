/*
 * Maps a clients_sign_steps row whose Step int is read as a bit set of step numbers, each step
 * having its own Date0–Date9 column. GetList decodes the bits into step numbers, and SetDate
 * stamps one step's date by looking up the property name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("clients_sign_steps")]
	public class ClientsSignSteps
	{
		[Alias("id")]
		public int Id { get; set; }

		[Alias("client_id")]
		public int ClientId { get; set; }

		[Alias("Step")]
		public int Step { get; set; }

		[Alias("date_0")]
		public DateTime Date0 { get; set; }
		[Alias("date_1")]
		public DateTime Date1 { get; set; }
		[Alias("date_2")]
		public DateTime Date2 { get; set; }
		[Alias("date_3")]
		public DateTime Date3 { get; set; }
		[Alias("date_4")]
		public DateTime Date4 { get; set; }
		[Alias("date_5")]
		public DateTime Date5 { get; set; }
		[Alias("date_6")]
		public DateTime Date6 { get; set; }
		[Alias("date_7")]
		public DateTime Date7 { get; set; }
		[Alias("date_8")]
		public DateTime Date8 { get; set; }
		[Alias("date_9")]
		public DateTime Date9 { get; set; }

		public ClientsSignSteps()
		{ }

		public ClientsSignSteps(ClientsSignSteps c)
		{
			Id = c.Id;
			ClientId = c.ClientId;
			Step = c.Step;
			Date0 = c.Date0;
			Date1 = c.Date1;
			Date2 = c.Date2;
			Date3 = c.Date3;
			Date4 = c.Date4;
			Date5 = c.Date5;
			Date6 = c.Date6;
			Date7 = c.Date7;
			Date8 = c.Date8;
			Date9 = c.Date9;
		}

		/// <summary>
		/// Compares only Id, ClientId and Step; the ten date columns take no part.
		/// </summary>
		public bool Equals(ClientsSignSteps clientsSignSteps)
		{
			return Id == clientsSignSteps.Id &&
				   ClientId == clientsSignSteps.ClientId &&
				   Step == clientsSignSteps.Step;
		}

		/// <summary>
		/// Tests bits 0 to 14 of Step and returns the index of each set bit in ascending order,
		/// except bit 9, which is moved to the front. For Step 517 (bits 0, 2 and 9) the result is
		/// [9, 0, 2]. Bits above 14 are ignored.
		/// </summary>
		public List<int> GetList()
		{
			var list = new List<int>();
			for (var i = 0; i < 15; i++)
			{
				var val = (int)Math.Pow(2, i);
				// The powers of two here are positive, at most 16384, so this test only skips
				// clear bits.
				if ((Step & val) <= 0) continue;
				if (i == 9) list.Insert(0, i);
				else list.Add(i);
			}

			return list;
		}

		/// <summary>
		/// Sets the property named "Date" + step to local DateTime.Now. Step 3 updates Date3, while
		/// a step outside 0–9 matches no property and nothing changes. Step itself is left
		/// untouched.
		/// </summary>
		public void SetDate(int step)
		{
			var name = "Date" + step;
			var prop = typeof(ClientsSignSteps).GetProperty(name);

			if (prop == null) return;

			prop.SetValue(this, DateTime.Now);
		}
	}
}
