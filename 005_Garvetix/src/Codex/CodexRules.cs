using Halfling.Serialization;

namespace Garvetix.Codex
{
    /// <summary>The codex: its pages, in the order they are listed.</summary>
    /// <remarks>XML load order: CodexPages/Page/Entry</remarks>
    [ReflectiveSerialization(Explicit = true)]
    class CodexRules
    {
        [Serialize] public CodexPageRules[] CodexPages;
    }
}
