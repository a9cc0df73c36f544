using Xunit;

namespace Tests.Engine.Gui;

/// <summary>
/// The GUI tests share the application's input, window and director, so they run one at a time.
/// A mouse exists before the first widget is made, since Widget takes the default interaction
/// button from it when its type is first used.
/// </summary>
[CollectionDefinition("Gui")]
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
