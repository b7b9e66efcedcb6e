/*
 * Declares an empty _Imports class whose protected Execute does nothing.
 */
namespace LayerChangeUi;

public class _Imports
{
    protected void Execute() { }
}
