/*
 * Represents an inclusive range of characters by its first and last char, with tests for
 * membership, containment, overlap and intersection. Equality compares both bounds, both in Equals
 * and in the == and != operators. ToString writes the range in the "a-z" form used inside a regex
 * character class, escaping characters where needed.
 */
using System;
using System.Xml.Serialization;

namespace QuaneniaSoftware.SyntaxEditor {
    public struct CharInterval {

        private char start;

        private char end;

        public CharInterval(char ch) : this(ch, ch) {
        }

        public CharInterval(char start, char end) {
            this.start = start;
            this.end = end;
        }

        public bool Contains(char ch) {
            return ((this.start <= ch) && (ch <= this.end));
        }

        /// <summary>
        /// True only when the given interval lies wholly inside this one. For example, a-z contains
        /// c-f, but c-f does not contain a-z.
        /// </summary>
        public bool Contains(CharInterval interval) {
            return ((this.start <= interval.start) && (interval.end <= this.end));
        }

        /// <summary>
        /// Both bounds are inclusive, so 'a' to 'c' gives 2 + 1 = 3 and a single character gives 1.
        /// </summary>
        public int Count {
            get {
                return ((this.end - this.start) + '\x0001');
            }
        }

        public char End {
            get {
                return this.end;
            }
            set {
                this.end = value;
            }
        }

        public override bool Equals(object obj) {
            if (!(obj is CharInterval)) {
                return false;
            }
            CharInterval interval = (CharInterval)obj;
            return ((this.start == interval.start) && (this.end == interval.end));
        }

        /// <summary>
        /// Equal intervals have equal bounds, so they get equal hashes, as Equals requires.
        /// </summary>
        public override int GetHashCode() {
            return (this.start ^ this.end);
        }

        /// <summary>
        /// Bounds are inclusive, so intervals that only touch, such as a-c and c-e, count as
        /// intersecting.
        /// </summary>
        public bool IntersectsWith(CharInterval interval) {
            return ((this.End >= interval.Start) && (this.Start <= interval.End));
        }

        /// <summary>
        /// The result runs from the larger start to the smaller end. For example, a-m with f-z
        /// gives f-m.
        /// </summary>
        public CharInterval GetIntersection(CharInterval interval) {
            if ((this.End < interval.Start) || (interval.End < this.Start)) {
                throw new ArgumentOutOfRangeException("interval", "Intervals don't intersect.");
            }
            return new CharInterval((char) Math.Max((ushort) this.Start, (ushort) interval.Start), (char) Math.Min((ushort) this.End, (ushort) interval.End));
        }

        public char Start {
            get {
                return this.start;
            }
            set {
                this.start = value;
            }
        }

        public override string ToString() {

            if (start == end) {
                
                if ( (RegexHelper.IsPatternSpecialChar(start)) || (start == '-') ) {
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "\\{0}", start);
                }
                else if ((start >= 21) && (start <= '~'))
                    return start.ToString();
                else
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, "\\u{0:X4}", ((int) start));

            }

            // A range uses the same per-character rule for each bound, joined by '-'. For example,
            // 'a' to 'z' gives "a-z".
            string result;

            if ( (RegexHelper.IsPatternSpecialChar(start)) || (start == '-') )
                result =  string.Format(System.Globalization.CultureInfo.InvariantCulture, "\\{0}", start);
            else if ((start >= 21) && (start <= '~'))
                result = start.ToString();
            else
                result = string.Format(System.Globalization.CultureInfo.InvariantCulture, "\\u{0:X4}", ((int) start));

            result += "-";

            if ( (RegexHelper.IsPatternSpecialChar(end)) || (end == '-') )
                result += string.Format(System.Globalization.CultureInfo.InvariantCulture, "\\{0}", end);
            else if ((end >= 21) && (end <= '~'))
                result += end.ToString();
            else
                result += string.Format(System.Globalization.CultureInfo.InvariantCulture, "\\u{0:X4}", ((int) end));

            return result;
        }

        public static bool operator ==(CharInterval left, CharInterval right) {
            return ((left.start == right.start) && (left.end == right.end));
        }

        public static bool operator !=(CharInterval left, CharInterval right) {
            return !(left == right);
        }
    }
}
