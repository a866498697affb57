using System;

namespace QuaneniaSoftware.SyntaxEditor {

	public enum LocationToPositionAlgorithm {
		BestFit,
		Absolute,
		Block,
	}

}
