using System;
using System.Collections.Generic;

namespace Demo {
	/* A small class to show
	   the colours of the editor. */
	public class Customer {
		public int Id { get; set; }
		public string Name = "unknown";

		public override string ToString() {
			// Line comment
			if (Id > 0x10) return Name + " #" + Id;
			return 'c' + Name;
		}
	}
}
