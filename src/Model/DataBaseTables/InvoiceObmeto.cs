/*
 * Maps an invoices_obmeto row (amount, number, bool status and date, tied to a client) and adds a
 * copy constructor.
 */
using System;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("invoices_obmeto")]
	public class InvoiceObmeto
	{
		/// <summary>
		/// Copies all seven columns, so the copy keeps the same Id and stands for the same row.
		/// </summary>
		public InvoiceObmeto(InvoiceObmeto i)
		{
			Id = i.Id;
			DateCreate = i.DateCreate;
			Amount = i.Amount;
			Number = i.Number;
			Status = i.Status;
			Date = i.Date;
			ClientId = i.ClientId;
		}

		public InvoiceObmeto()
		{ }

		[Alias("id")]
		public int Id { get; set; }

		[Alias("date_create")]
		public DateTime DateCreate { get; set; }

		/// <summary>
		/// Amount is a single-precision float, which holds about seven significant digits.
		/// </summary>
		[Alias("amount")]
		public float Amount { get; set; }

		[Alias("number")]
		public string Number { get; set; }

		[Alias("status")]
		public bool Status { get; set; }

		[Alias("date")]
		public DateTime Date { get; set; }

		[Alias("client_id")]
		public int ClientId { get; set; }
	}
}
