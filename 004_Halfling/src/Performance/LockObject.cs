namespace Halfling.Performance
{
    /// <summary>
    /// An object whose only job is to be locked on (with <c>lock</c> or <see cref="System.Threading.Monitor"/>).
    /// A type of its own makes it plain what a field is for, and nothing else can lock on it by accident.
    /// </summary>
    public sealed class LockObject
    {
    }
}
