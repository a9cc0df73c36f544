namespace Halfling.Application;

/// <summary>
/// A state that the <see cref="AppDirector"/> can stack. Every state is an <see cref="AppState"/>;
/// game code passes states around through this interface.
/// </summary>
public interface IAppState
{
}
