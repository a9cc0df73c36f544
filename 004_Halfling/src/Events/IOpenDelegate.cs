namespace Halfling.Events
{
    /// <summary>
    /// Calls an instance method on a target passed at each call, so the method can be kept without
    /// keeping its target alive.
    /// </summary>
    internal interface IOpenDelegate<TEventArgs>
    {
        void Invoke(object target, object sender, TEventArgs e);
    }
}
