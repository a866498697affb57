namespace LINQPad.ExecutionModel;

/// <summary>Names the interface that a <see cref="Proxy{T}"/> of this object offers the other side of the channel.</summary>
public interface IMarshalAs
{
	Type MarshalAs { get; }
}
