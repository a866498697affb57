// Stands in for the vendor library's QuaneniaSoftware.MarkupLabel types of the same names (written from their callers in the syntax-editor control).
using System;

namespace QuaneniaSoftware.MarkupLabel {

	public delegate void MarkupLabelDownloadImageEventHandler(object sender, MarkupLabelDownloadImageEventArgs e);

	public delegate void MarkupLabelLinkClickEventHandler(object sender, MarkupLabelLinkClickEventArgs e);

}
