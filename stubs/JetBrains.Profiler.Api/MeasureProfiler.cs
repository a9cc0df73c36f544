// Stand-in for JetBrains.Profiler.Api (the API a profiler host offers to the program it profiles),
// which no served package provides. No profiler is attached here, so there is no data to collect.
namespace JetBrains.Profiler.Api
{
    public static class MeasureProfiler
    {
        public static void StartCollectingData()
        {
        }

        public static void StopCollectingData()
        {
        }

        public static void SaveData()
        {
        }

        public static void SaveData(string name)
        {
        }
    }
}
