/*
 * Downloads settings text from a URL, reads it with the object-text serializer into the one shared
 * Instance, then raises DynamicConfigUpdated. Any exception along the way is logged, not rethrown.
 */
using System;
using System.IO;
using Halfling;
using System.Threading;
using Halfling.ObjectText;
using Halfling.Serialization;
using Halfling.Logging;
namespace Garvetix;

[ReflectiveSerialization(Explicit = true)]
class DynamicConfig
{
    static public DynamicConfig Instance { get; } = new DynamicConfig();

    [Serialize(Optional = true)] public bool EnableDesyncDebugging;

    public static event EventHandler<EventArgs> DynamicConfigUpdated;

    private DynamicConfig() { }

    /// <summary>
    /// Being async void, it cannot be awaited by callers, so subscribing to DynamicConfigUpdated is
    /// how they learn that a read finished.
    /// </summary>
    public static async void DownloadDynamicConfig(string configUrl)
    {
        try
        {
            var configStream = await Util.DownloadFileAsync(configUrl, new CancellationToken());
            using var configReader = new StreamReader(configStream);

            OTFile otFile = new(configReader);
            // The content is read into the existing Instance rather than a new object, so code
            // holding Instance sees the new values.
            App.ObjectTextSerializer.ReadContent(otFile, Instance);

            var rxonSerializedEvent = DynamicConfigUpdated;
            rxonSerializedEvent?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception exc)
        {
            Logger.Log(exc.ToString());
        }
    }
}
