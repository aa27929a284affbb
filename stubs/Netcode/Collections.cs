// Stand-in for Unity.Collections' Allocator (Unity.Collections). Plain: the replacement's buffers
// live on the managed heap, so the allocator a caller names is accepted and otherwise ignored.
namespace Unity.Collections;

/// <summary>Which native allocator a buffer would use; only a label here.</summary>
public enum Allocator
{
    Temp = 2,
}
