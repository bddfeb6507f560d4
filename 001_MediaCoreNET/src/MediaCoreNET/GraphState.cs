/*
 * Defines the playback graph's states and a property-page kind.
 */
namespace MediaCoreNET
{
    public enum GraphState
    {
        Stopped,
        Paused,
        Running
    }

    enum PropPages
    {
        Video
    }
}
