using Xunit;

namespace LINQPad.Runtime.Tests;

public class LinqExtensionsTests
{
	record Node(string Name, params Node[] Children);

	[Fact]
	public void Descend_over_a_sequence_is_breadth_first_with_each_item_once()
	{
		var tree = new[] { new Node("a", new Node("a1", new Node("a11")), new Node("a2")), new Node("b", new Node("b1")) };
		Assert.Equal(["a", "b", "a1", "a2", "b1", "a11"], tree.Descend(n => n.Children).Select(n => n.Name));
		// The single-item form is depth-first and includes the item.
		Assert.Equal(["a", "a1", "a11", "a2"], LinqExtensions.Descend(tree[0], n => n.Children).Select(n => n.Name));
	}

	[Fact]
	public void IndexOfOrNull_gives_null_when_nothing_matches()
	{
		Assert.Equal(1, new[] { 1, 2, 3 }.IndexOfOrNull(x => x == 2));
		Assert.Null(new[] { 1, 2, 3 }.IndexOfOrNull(x => x == 9));
	}
}
