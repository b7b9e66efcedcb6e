/*
 * Holds one boolean flag that any holder of the instance can read and set.
 */
namespace LayerChangeUi.Services;

public sealed class DirtyState
{
    public bool IsDirty { get; set; }
}
