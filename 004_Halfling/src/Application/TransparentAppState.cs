/*
 * An app state with no behaviour of its own: each override just invokes the supplied parent
 * callback, so input, drawing, updating and debug text pass straight through.
 */
using System;

namespace Halfling.Application;

public class TransparentAppState : AppState
{
    protected override void Input(Action inputParent)
    {
        inputParent();
    }

    protected override void Draw(Action drawParent)
    {
        drawParent();
    }

    protected override void Update(Action updateParent)
    {
        updateParent();
    }

    protected override string GetDebugText(Func<string> getParentDebugText)
    {
        return getParentDebugText();
    }
}
