using QuaneniaSoftware.WinUICore;

namespace QuaneniaSoftware.SyntaxEditor
{
	/// <summary>
	/// Represents a factory which knows how to create renderers for SyntaxEditor.
	/// </summary>
	class SyntaxEditorRendererFactory : IUIRendererFactory
	{

		#region IUIRendererFactory Implementation

		/// <summary>
		/// Creates a new user interface renderer.
		/// </summary>
		/// <returns>A new user interface renderer.</returns>
		IUIRenderer IUIRendererFactory.CreateRenderer()
		{
			// Every call returns a new renderer instance, so callers never share renderer state
			// through this factory.
			return new VisualStudio2005SyntaxEditorRenderer();
		} // IUIRendererFactory.CreateRenderer

		#endregion

	}

}
