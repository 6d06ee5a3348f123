// Stand-in for Unity.Collections: only the Allocator labels that buffer constructors take; memory here is managed.
namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}
