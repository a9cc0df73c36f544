/*
 * Lists the resource display modes; None is zero, which is the default.
 */
namespace Garvetix
{
    internal enum ResourceDisplayMode
    {
        None,
        Context,
        All,
        Owned,
        Construction
    }
}
