/*
 * Checks and normalizes phone numbers to the +7 form. IsPhone and ToPhone first strip spaces,
 * hyphens and parentheses. They then accept only four shapes: +7 with 12 characters, 89 or 79 with
 * 11, or 9 with 10, all digits once the plus is removed.
 */
using System;
using System.Linq;

namespace Quaratra.ViewModel
{
	public static class StringExtension
	{
		public static bool IsPhone(this string phone)
		{
			if (phone == null) return false;

			phone = phone.Replace(" ", "")
			             .Replace("-", "")
			             .Replace("(", "")
			             .Replace(")", "")
			             .Trim();

			if (phone.StartsWith("+7") && phone.Length == 12 ||
			    phone.StartsWith("89") && phone.Length == 11 ||
					phone.StartsWith("79") && phone.Length == 11 ||
					phone.StartsWith("9") && phone.Length == 10)
			{
				phone = phone.Replace("+", "");
				return phone.All(symbol => "0123456789".Contains(symbol));
			}
			return false;
		}

		public static bool IsClear(this string line)
		{
			if (line == null) return true;
			return line.Trim() == "";
		}

		public static string ToPhone(this string phone)
		{
			if (phone == null) return "";

			phone = phone.Replace(" ", "")
						 .Replace("-", "")
						 .Replace("(", "")
						 .Replace(")", "")
						 .Trim();

			if (phone.StartsWith("+7") && phone.Length == 12 ||
				phone.StartsWith("89") && phone.Length == 11 ||
				phone.StartsWith("79") && phone.Length == 11 ||
				phone.StartsWith("9") && phone.Length == 10)
			{
				phone = phone.Replace("+", "");
				if (phone.All(symbol => "0123456789".Contains(symbol)) == false) return "";

				// Padding a bare 9 number with one character lets Substring(1) drop the first
				// character in every shape, so "8 (900) 123-45-67" and "9001234567" both give
				// "+79001234567".
				if (phone.StartsWith("9")) phone = "0" + phone;

				return "+7" + phone.Substring(1);
			}

			return "";
		}

		public static string ToEasyViewPhone(this string phone)
		{
			if (IsPhone(phone) == false) return "";

			var clearPhone = ToPhone(phone);
			// Slices the normalized number by position, so "+79001234567" becomes
			// "+7(900)123-45-67".
			return "+7(" + clearPhone.Substring(2, 3) + ")" + clearPhone.Substring(5, 3) + "-" + clearPhone.Substring(8, 2) +
			       "-" + clearPhone.Substring(10);
		}
	}
}
