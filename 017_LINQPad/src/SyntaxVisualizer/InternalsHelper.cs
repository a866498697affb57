/*
 * Supplies the editor's fixed-width font and uses reflection to read the text of a syntax node's
 * Identifier property when that value is a Roslyn SyntaxToken.
 */
using System;

using System.Drawing;
using System.Reflection;
using System.Reflection.Emit;


namespace LINQPad.SyntaxVisualizer {
    internal static class InternalsHelper {
        public static Font QueryEditorDefaultQueryFont => UI.FontManager.FixedEditorFont;


        public static string GetIdentifierTokenValueText (dynamic syntaxNode) {
            // Only a public instance property named Identifier counts; nodes without one fall
            // through to null.
            var propInfo = (System.Reflection.PropertyInfo)(syntaxNode.GetType().GetProperty("Identifier", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance));
            if (propInfo != null) {
                dynamic valueOfTypeIdentifier = propInfo.GetValue(syntaxNode);
                Type identifierType = ((object)valueOfTypeIdentifier)?.GetType();
                // A null or non-SyntaxToken Identifier also yields null.
                if (identifierType != null && TypeUtil.Is(identifierType, "Microsoft.CodeAnalysis.SyntaxToken")) return valueOfTypeIdentifier.ValueText;
            }
            return null;
        }
    }
}
