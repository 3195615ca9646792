/*
 * Maps a new_contact row whose LastCall, IpRequest and Folders columns hold JSON text, and
 * converts the row into the NewContact object.
 */
using System;
using System.Collections.Generic;
using Model;
using Newtonsoft.Json;
using Quaratra.ViewModel;
using ServiceStack.DataAnnotations;

namespace Quaratra.Model.DataBaseTables
{
	[Alias("new_contact")]
	public class NewContactTable
	{
		[Alias("id")]
		public int Id { get; set; }		
		[Alias("name")]
		public string Name { get; set; }		
		[Alias("date_create")]
		public DateTime DateCreate { get; set; }		
		[Alias("phone")]
		public string Phone { get; set; }		
		[Alias("last_call")]
		public string LastCall { get; set; }		
		[Alias("name_ip")]
		public string NameIp { get; set; }		
		[Alias("send")]
		public string Send { get; set; }		
		[Alias("ip_request")]
		public string IpRequest { get; set; }		
		[Alias("status")]
		public int Status { get; set; }		
		[Alias("att")]
		public bool Attantion { get; set; }		
		[Alias("folders")]
		public string Folders { get; set; }		
		[Alias("user")]
		public int User { get; set; }		
		[Alias("work_date")]
		public DateTime WorkDate { get; set; }
		/// <summary>
		/// Deserializes the three JSON columns with Json.NET. A null column is turned into "",
		/// which deserializes to null, and the ?? operator then supplies an empty default, so none
		/// of the three ends up null. Malformed JSON throws out of this method. Date keeps only the
		/// date part of DateCreate, and Update starts as false.
		/// </summary>
		internal NewContact ToNewContact()
		{
			var cont = new NewContact
			{
				Id = Id,
				Phone = Phone.ToPhone(),
				FullName = Name,
				Date = DateCreate.Date,
				LastCall = JsonConvert.DeserializeObject<CallInfo>(LastCall ?? "") ?? new CallInfo { Calls = new List<CallResult>() },
				Sending = Send,
				NameIp = NameIp,
				IpRequest = JsonConvert.DeserializeObject<ContactsDocs>(IpRequest ?? "") ?? new ContactsDocs(),
				Attantion = Attantion,
				Status = Status,
				Folders = JsonConvert.DeserializeObject<Dictionary<ScanTypes, string>>(Folders ?? "") ?? new Dictionary<ScanTypes, string>(),
				User = User,
				WorkDate = WorkDate,
				Update = false,
			};

			return cont;
		}
	}
}
