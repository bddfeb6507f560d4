/*
 * Numbers the kinds of scene a story can contain, from dedication to closing.
 */
namespace SeldaDex
{
    public enum SceneType
    {
        Dedication = 0,
        Story = 1,
        Casting = 2,
        CutScene = 3,
        Intro = 4,
        StoryIntro = 5,
        StoryClosing = 6,
        Closing = 7,
    }
}
