using Xunit;

namespace Tests.Engine.Gui;

/// <summary>
/// The GUI tests (and the game's, which boot the whole application) share the application's input,
/// window and director, so they run one at a time, and apart from the other tests.
/// A mouse exists before the first widget is made, since Widget takes the default interaction
/// button from it when its type is first used.
/// </summary>
[CollectionDefinition("Gui", DisableParallelization = true)]
public class GuiCollection : ICollectionFixture<GuiCollection.InputFixture>
{
    public class InputFixture
    {
        public InputFixture()
        {
            Halfling.App.Input = new ScriptedInput();
        }
    }
}
