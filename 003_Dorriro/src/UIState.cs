namespace Dorriro
{
    /// <summary>
    /// Stop is the first member, so it is the default value of a new field.
    /// </summary>
    public enum UIState
    {
        Stop,
        Preview,
        Record,
        Play,
        Pause,
        ReadAll
    }
}
