// Stands in for the vendor library's QuaneniaSoftware.ComponentModel.ExceptionBase (written from its callers in the syntax-editor control).
using System;
using System.Runtime.Serialization;

namespace QuaneniaSoftware.ComponentModel {

	/// <summary>
	/// The base class of the library's exceptions.
	/// </summary>
	[Serializable]
	public class ExceptionBase : Exception {

		public ExceptionBase() {}

		public ExceptionBase(string message) : base(message) {}

		public ExceptionBase(string message, Exception innerException) : base(message, innerException) {}

		protected ExceptionBase(SerializationInfo info, StreamingContext context) : base(info, context) {}

	}

}
