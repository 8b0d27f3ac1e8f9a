using System.Text.RegularExpressions;

namespace Stash.Core;

/// <summary>Recognizes content that should not be kept in the history.</summary>
public static class Privacy
{
	/// <summary>Exes of the usual suspects.</summary>
	public static readonly string[] DefaultExcluded =
	[
		"1password.exe", "bitwarden.exe", "keepass.exe", "keepassxc.exe", "lastpass.exe", "lastpassbroker.exe",
		"dashlane.exe", "enpass.exe", "roboform.exe", "robotaskbaricon.exe", "nordpass.exe", "keeper.exe", "keeperpasswordmanager.exe",
		"protonpass.exe", "proton pass.exe", "passwordsafe.exe", "pwsafe.exe", "stickypassword.exe", "keeweb.exe", "authy desktop.exe",
	];

	/// <summary>13 to 19 digits, optionally split by spaces or dashes, Luhn-checked.</summary>
	public static bool LooksLikeCard(string text)
	{
		var t = text.Trim();
		// 30 leaves room for separators before the exact digit count is checked.
		if (t.Length is < 13 or > 30) return false;
		var digits = new List<int>();
		foreach (var c in t)
		{
			if (char.IsAsciiDigit(c)) digits.Add(c - '0');
			else if (c != ' ' && c != '-') return false;
		}
		if (digits.Count is < 13 or > 19) return false;

		var sum = 0;
		for (var i = 0; i < digits.Count; i++)
		{
			var d = digits[digits.Count - 1 - i];
			// Luhn: from the rightmost digit, every second one is doubled, minus 9 above 9, e.g. 8
			// → 16 → 7.
			if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
			sum += d;
		}
		return sum % 10 == 0;
	}

	/// <summary>Short standalone digit strings such as one-time codes.</summary>
	public static bool LooksLikeCode(string text) =>
		Regex.IsMatch(text.Trim(), @"^(\d{4,8}|\d{3,4}[ -]\d{3,4})$");
}
