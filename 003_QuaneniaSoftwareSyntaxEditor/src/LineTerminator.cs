using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum LineTerminator {
		CarriageReturnNewline,
		CarriageReturn,
		Newline,
		/// <summary>Line ends of HTML text (written as "\r\n", see <see cref="StringUtils"/>).</summary>
		Html,
	}

}
