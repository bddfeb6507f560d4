namespace SeldaDex
{
    /// <summary>
    /// Members are numbered from zero in declared order, so reordering changes their numeric
    /// values.
    /// </summary>
    public enum SceneType {
        /** A dedication scene */
        Dedication,	
        /** A story scene */
        Story,
        /** A casting scene */
        Casting,
        CutScene,
        Intro,
        StoryIntro,
        StoryClosing,
        Reflection,
        Closing,
        CreditsIntro
    }
}
