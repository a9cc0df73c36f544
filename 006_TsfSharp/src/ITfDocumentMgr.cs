namespace TsfSharp
{
    using SharpGen.Runtime;
    using SharpGen.Runtime.Win32;
}
