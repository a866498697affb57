/*
 * Declares an internal node class that has no members.
 */
using System.Xml.XPath;

namespace LINQPad.ObjectGraph
{
	internal class MetaGraphNode
	{
	}
}
