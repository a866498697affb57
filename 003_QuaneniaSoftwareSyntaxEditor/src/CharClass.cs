using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuaneniaSoftware.SyntaxEditor {

	/// <summary>
	/// A set of characters: intervals and Unicode categories, optionally negated.
	/// </summary>
	public class CharClass : System.Collections.IEnumerable {

		private List<CharInterval> intervals = new List<CharInterval>();
		private List<UnicodeCategory> categories = new List<UnicodeCategory>();
		private List<UnicodeCategory> negatedCategories = new List<UnicodeCategory>();
		private bool isNegated;

		public CharClass() {}

		public CharClass(char ch) {
			this.Add(ch);
		}

		public CharClass(string characters) {
			foreach (char ch in characters)
				this.Add(ch);
		}

		public static CharClass Digit {
			get { return new CharClass() { categories = { UnicodeCategory.DecimalDigitNumber } }; }
		}

		public static CharClass NonDigit {
			get { return new CharClass() { categories = { UnicodeCategory.DecimalDigitNumber }, isNegated = true }; }
		}

		public static CharClass Whitespace {
			get { return new CharClass(" \t\r\n\f\v\u00a0\u2028\u2029"); }
		}

		public static CharClass NonWhitespace {
			get { CharClass charClass = Whitespace; charClass.isNegated = true; return charClass; }
		}

		/// <summary>
		/// Gets the word characters: letters, digits, connector punctuation and marks.
		/// </summary>
		public static CharClass Word {
			get {
				CharClass charClass = new CharClass();
				charClass.categories.AddRange(new UnicodeCategory[] { UnicodeCategory.UppercaseLetter, UnicodeCategory.LowercaseLetter, UnicodeCategory.TitlecaseLetter,
					UnicodeCategory.ModifierLetter, UnicodeCategory.OtherLetter, UnicodeCategory.DecimalDigitNumber, UnicodeCategory.ConnectorPunctuation,
					UnicodeCategory.NonSpacingMark, UnicodeCategory.SpacingCombiningMark });
				return charClass;
			}
		}

		public static CharClass NonWord {
			get { CharClass charClass = Word; charClass.isNegated = true; return charClass; }
		}

		public bool IsNegated {
			get { return this.isNegated; }
			set { this.isNegated = value; }
		}

		public void Add(char ch) {
			this.intervals.Add(new CharInterval(ch));
		}

		public void Add(char start, char end) {
			this.intervals.Add(new CharInterval(start, end));
		}

		/// <summary>
		/// Adds the characters of another class; a negated class adds its complement.
		/// </summary>
		public void AddRange(CharClass charClass) {
			if (!charClass.isNegated) {
				this.intervals.AddRange(charClass.intervals);
				this.categories.AddRange(charClass.categories);
				this.negatedCategories.AddRange(charClass.negatedCategories);
				return;
			}
			// Complement of the other class's intervals
			List<CharInterval> sorted = new List<CharInterval>(charClass.intervals);
			sorted.Sort((a, b) => a.Start.CompareTo(b.Start));
			int next = 0;
			foreach (CharInterval interval in sorted) {
				if (interval.Start > next)
					this.intervals.Add(new CharInterval((char)next, (char)(interval.Start - 1)));
				next = Math.Max(next, interval.End + 1);
			}
			if (next <= char.MaxValue)
				this.intervals.Add(new CharInterval((char)next, char.MaxValue));
			if (charClass.categories.Count > 0) {
				// Characters not in any of the categories
				this.negatedCategories.AddRange(charClass.categories);
			}
		}

		private static readonly string[] categoryNames = { "Lu", "Ll", "Lt", "Lm", "Lo", "Mn", "Mc", "Me", "Nd", "Nl", "No", "Zs", "Zl", "Zp", "Cc", "Cf", "Cs", "Co", "Pc", "Pd", "Ps", "Pe", "Pi", "Pf", "Po", "Sm", "Sc", "Sk", "So", "Cn" };

		/// <summary>
		/// Adds a Unicode general category by its name: a two-letter name such as "Lu", or a one-letter group such as "L".
		/// </summary>
		public void AddCategory(string name, bool negate) {
			bool found = false;
			for (int index = 0; index < categoryNames.Length; index++) {
				if ((categoryNames[index] == name) || ((name.Length == 1) && (categoryNames[index][0] == name[0]))) {
					this.AddCategory((UnicodeCategory)index, negate);
					found = true;
				}
			}
			if (!found)
				throw new InvalidRegexPatternException(string.Format("The Unicode category '{0}' is not known.", name));
		}

		public void AddCategory(UnicodeCategory category, bool negate) {
			if (negate)
				this.negatedCategories.Add(category);
			else
				this.categories.Add(category);
		}

		/// <summary>
		/// Enumerates the intervals of the class.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator() {
			return this.intervals.GetEnumerator();
		}

		public bool Contains(char ch) {
			return this.ContainsCore(ch) != this.isNegated;
		}

		private bool ContainsCore(char ch) {
			foreach (CharInterval interval in this.intervals) {
				if (interval.Contains(ch))
					return true;
			}
			if ((this.categories.Count > 0) || (this.negatedCategories.Count > 0)) {
				UnicodeCategory category = char.GetUnicodeCategory(ch);
				if (this.categories.Contains(category))
					return true;
				if ((this.negatedCategories.Count > 0) && (!this.negatedCategories.Contains(category)))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the class as a lookup string: a negation flag, the interval count, the interval ends, then the category codes
		/// (negated categories offset by 64).
		/// </summary>
		internal string ToLookupString() {
			StringBuilder builder = new StringBuilder();
			builder.Append(this.isNegated ? '\x0001' : '\x0000');
			builder.Append((char)this.intervals.Count);
			foreach (CharInterval interval in this.intervals)
				builder.Append(interval.Start).Append(interval.End);
			foreach (UnicodeCategory category in this.categories)
				builder.Append((char)category);
			foreach (UnicodeCategory category in this.negatedCategories)
				builder.Append((char)(64 + (int)category));
			return builder.ToString();
		}

		/// <summary>
		/// Returns whether the character is in the class stored in the lookup string.
		/// </summary>
		internal static bool IsLookupStringMatch(string lookupString, char ch) {
			bool negated = (lookupString[0] != '\x0000');
			int intervalCount = lookupString[1];
			int index = 2;
			bool found = false;
			for (int interval = 0; interval < intervalCount; interval++, index += 2) {
				if ((ch >= lookupString[index]) && (ch <= lookupString[index + 1]))
					found = true;
			}
			if ((!found) && (index < lookupString.Length)) {
				int category = (int)char.GetUnicodeCategory(ch);
				bool hasNegatedCategories = false;
				bool inNegatedCategory = false;
				for (; index < lookupString.Length; index++) {
					int code = lookupString[index];
					if (code >= 64) {
						hasNegatedCategories = true;
						if (code - 64 == category)
							inNegatedCategory = true;
					}
					else if (code == category)
						found = true;
				}
				if (hasNegatedCategories && !inNegatedCategory)
					found = true;
			}
			return found != negated;
		}

		/// <summary>
		/// Returns the class in pattern form, such as [a-z_].
		/// </summary>
		public override string ToString() {
			StringBuilder builder = new StringBuilder("[");
			if (this.isNegated)
				builder.Append('^');
			foreach (CharInterval interval in this.intervals)
				builder.Append(interval.ToString());
			builder.Append(']');
			return builder.ToString();
		}

	}

}
