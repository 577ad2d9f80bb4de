namespace QuaraNo.Common.Extensions;

public static class StringExtensions {
	/// <summary>
	/// Replaces every character that is not a letter or digit with the given one.
	/// </summary>
	public static string LettersDigitsOnly (this string value, char replacement) {
		return new string (value.Select (c => char.IsLetterOrDigit (c) ? c : replacement).ToArray());
	}
}
