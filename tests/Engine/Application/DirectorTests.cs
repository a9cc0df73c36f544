/*
 * Drives an AppDirector stack of states that log each callback into a shared list. One test checks
 * that the task PushState returns completes when that state is popped, including when
 * PopStatesUntil pops it on the way down. The other checks that a frame reaches only the top
 * state's Input, Update and Draw, and that the state below runs only when the top one calls the
 * parent delegate it is given.
 */
using System;
using System.Collections.Generic;
using Halfling.Application;
using Xunit;

namespace Tests.Engine.Application;

public class DirectorTests
{
    private class RecordingState : AppState
    {
        private readonly string _name;
        private readonly List<string> _calls;
        /// <summary>
        /// Chosen per test, these flags decide whether each callback forwards to the state below.
        /// </summary>
        public bool ForwardInput, ForwardUpdate, ForwardDraw;

        public RecordingState(string name, List<string> calls)
        {
            _name = name;
            _calls = calls;
        }

        protected override void Input(Action inputParent)
        {
            _calls.Add(_name + ".Input");
            // Input and Update log before forwarding, so the top state's entry comes first.
            if (ForwardInput) inputParent();
        }

        protected override void Update(Action updateParent)
        {
            _calls.Add(_name + ".Update");
            if (ForwardUpdate) updateParent();
        }

        protected override void Draw(Action drawParent)
        {
            // Draw forwards before logging, so the state below draws first and the top one draws
            // over it: hence "bottom.Draw" before "top.Draw".
            if (ForwardDraw) drawParent();
            _calls.Add(_name + ".Draw");
        }

        protected override void Popped() => _calls.Add(_name + ".Popped");
    }

    [Fact]
    public void PushedStateTask_CompletesWhenThatStateIsPopped()
    {
        var calls = new List<string>();
        var director = new AppDirector();
        var bottom = new RecordingState("bottom", calls);
        var middle = new RecordingState("middle", calls);
        var top = new RecordingState("top", calls);

        director.PushState(bottom);
        var middleTask = director.PushState(middle);
        var topTask = director.PushState(top, PopTaskMode.Immediate);
        Assert.False(middleTask.IsCompleted);
        Assert.False(topTask.IsCompleted);

        director.PopState(top);
        Assert.True(topTask.IsCompleted);
        Assert.False(middleTask.IsCompleted);
        Assert.Same(middle, director.PeekState());

        // Popping down to the bottom state pops the middle one too, and ends its task.
        director.PopStatesUntil(bottom);
        Assert.True(middleTask.IsCompleted);
        Assert.Same(bottom, director.PeekState());
        // No frame ran, so only Popped calls appear, top first because the stack unwinds from the
        // top.
        Assert.Equal(new[] { "top.Popped", "middle.Popped" }, calls);
        // Middle is no longer on the stack, so popping it again throws.
        Assert.Throws<InvalidOperationException>(() => director.PopState(middle));
    }

    [Fact]
    public void StateBelow_IsReachedOnlyThroughTheParentDelegate()
    {
        var calls = new List<string>();
        var director = new AppDirector();
        var bottom = new RecordingState("bottom", calls);
        var top = new RecordingState("top", calls);
        director.PushState(bottom);
        director.PushState(top);

        director.RunFrame();
        Assert.Equal(new[] { "top.Input", "top.Update", "top.Draw" }, calls);

        calls.Clear();
        top.ForwardInput = true;
        top.ForwardDraw = true;
        director.RunFrame();
        Assert.Equal(new[] { "top.Input", "bottom.Input", "top.Update", "bottom.Draw", "top.Draw" }, calls);

        calls.Clear();
        director.PopState(top);
        director.RunFrame();
        // Popped is logged during PopState, before the frame; the frame then gives bottom, now on
        // top, all three callbacks.
        Assert.Equal(new[] { "top.Popped", "bottom.Input", "bottom.Update", "bottom.Draw" }, calls);
    }
}
