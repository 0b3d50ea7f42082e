// Stand-in for Unity.Collections: only the allocator kind that buffers name.
namespace Unity.Collections
{
	/// <summary> How long a native buffer lives. </summary>
	public enum Allocator
	{
		Temp,
	}
}
