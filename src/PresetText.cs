using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PolyhedronPQS
{
	/// <summary>
	/// Reading shape settings out of the shape's own text. The Parser's <c>ParsePreset</c> gives it the shape's name and the text after <c>=</c>.
	/// </summary>
	public static class PresetText
	{
		/// <summary>Read the text after <c>=</c> into shape settings. The first word is the value of the setting <paramref name="name"/>; after it come further <c>name = value</c> pairs, separated by spaces, commas or semicolons. Whatever cannot be read is returned as notes rather than stopping the rest, so one wrong value does not lose the others.</summary>
		public static List<string> Apply(IPresetSettings settings, string name, string raw)
		{
			List<string> notes = new List<string>();
			if (raw == null) return notes;
			// Everything after // is a comment
			int comment = raw.IndexOf("//", StringComparison.Ordinal);
			// The comment is cut first, so an "=" or a word inside it is never read as a setting.
			if (comment >= 0) raw = raw.Substring(0, comment);
			// Braces become breaks, so a value written right before a brace still ends there. So do
			// semicolons and commas that do not stand between two digits, so "1,5" stays one number.
			raw = Regex.Replace(raw.Replace("{", " ").Replace("}", " "), @";|(?<!\d),|,(?!\d)", " ").Trim();
			// The first setting's value ends at the first break or at its own "="
			int cut = raw.Length;
			// Example: name "steps" and raw "6 roundEnds = on" give first "6" for steps and rest
			// "roundEnds = on".
			for (int j = 0; j < raw.Length; j++)
			{
				if (Char.IsWhiteSpace(raw[j]) || raw[j] == '=')
				{
					cut = j;
					break;
				}
			}
			string first = raw.Substring(0, cut);
			string rest = raw.Substring(cut).Trim();
			string problem;
			if (!settings.Set(name, first, out problem)) notes.Add(problem);
			if (rest.Length > 0)
			{
				// "=" is split off as a word of its own
				string[] words = rest.Replace("=", " = ").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				int i = 0;
				while (i < words.Length)
				{
					// A pair needs a name, "=" and a value. A stray word is noted and skipped one
					// word at a time, so parsing picks up again at the next pair.
					if (i + 2 < words.Length && words[i + 1] == "=")
					{
						if (!settings.Set(words[i], words[i + 2], out problem)) notes.Add(problem);
						i += 3;
					}
					else
					{
						notes.Add("could not understand \"" + words[i] + "\" after the value of " + name + " (put each setting on its own line: name = value)");
						i++;
					}
				}
			}
			return notes;
		}

		/// <summary>How settings are compared: trimmed, lower case and with no underscores, so <c>cornerRadius</c> and <c>Corner_Radius</c> are one setting.</summary>
		public static string Key(string name)
		{
			return name == null ? "" : name.Trim().Replace("_", "").ToLowerInvariant();
		}

		/// <summary>Read a number out of settings text: decimal point or comma, with an optional trailing f. False and a note if it is not one; the target is then left as it was.</summary>
		public static bool ToDouble(string name, string text, ref double target, out string problem)
		{
			double value;
			if (TryNumber(text, out value))
			{
				target = value;
				problem = null;
				return true;
			}
			problem = name + " = \"" + text + "\" is not a number";
			return false;
		}

		/// <summary>Read a whole number out of settings text: 6, 6f and 6.0 all read as 6. False and a note if it is none; the target is then left as it was.</summary>
		public static bool ToInt(string name, string text, ref int target, out string problem)
		{
			double number;
			// The 1e-9 tolerance lets 6.0 and 6f through. The million cap keeps the cast to int in
			// range.
			if (TryNumber(text, out number) && Math.Abs(number - Math.Round(number)) <= 1e-9 && Math.Abs(number) <= 1000000)
			{
				target = (int)Math.Round(number);
				problem = null;
				return true;
			}
			problem = name + " = \"" + text + "\" is not a whole number";
			return false;
		}

		/// <summary>Read a yes/no value out of settings text: true, yes, on or 1 are true, false, no, off or 0 are false, case does not matter. False and a note if it is none; the target is then left as it was.</summary>
		public static bool ToBool(string name, string text, ref bool target, out string problem)
		{
			// Key trims and lower-cases the text, so " Yes " and "ON" both count.
			string t = Key(text);
			if (t == "true" || t == "yes" || t == "1" || t == "on")
			{
				target = true;
				problem = null;
				return true;
			}
			if (t == "false" || t == "no" || t == "0" || t == "off")
			{
				target = false;
				problem = null;
				return true;
			}
			problem = name + " = \"" + text + "\" is not true or false";
			return false;
		}

		/// <summary>A note that a setting name is not one of the shape's.</summary>
		public static bool Unknown(string name, string known, out string problem)
		{
			problem = "\"" + name + "\" is not a setting of this shape (its settings are " + known + ")";
			return false;
		}

		/// <summary>Find the preset a shape name in a config file asks for, compared by <see cref="Key"/>. Empty, none and off mean None. False if the name is none of them.</summary>
		public static bool TryPreset(string text, out GeometricPreset preset)
		{
			preset = GeometricPreset.None;
			if (text == null) return false;
			string key = Key(text);
			// These three return true with None, so switching a shape off is not an error.
			if (key.Length == 0 || key == "none" || key == "off") return true;
			foreach (GeometricPreset candidate in Enum.GetValues(typeof(GeometricPreset)))
			{
				if (candidate == GeometricPreset.None) continue;
				if (Key(candidate.ToString()) == key)
				{
					preset = candidate;
					return true;
				}
			}
			return false;
		}

		// Parses a number with the invariant culture, allowing a trailing f or F; NaN and infinities are refused
		private static bool TryNumber(string text, out double value)
		{
			value = 0;
			if (text == null) return false;
			text = text.Trim();
			// Length > 1 keeps a lone "f" from being cut to nothing; it stays and then fails to
			// parse.
			if (text.Length > 1 && (text[text.Length - 1] == 'f' || text[text.Length - 1] == 'F')) text = text.Substring(0, text.Length - 1);
			// A comma with no point in the text is read as a decimal point
			if (text.IndexOf('.') < 0 && text.IndexOf(',') >= 0) text = text.Replace(',', '.');
			if (!Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
			// Double.TryParse accepts "NaN" and "Infinity", so they are refused here.
			return !Double.IsNaN(value) && !Double.IsInfinity(value);
		}
	}
}
