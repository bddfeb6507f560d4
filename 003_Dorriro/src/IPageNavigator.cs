namespace Dorriro
{
    /// <summary>
    /// A wizard page of MainForm. Leave returns false to keep the user on the page.
    /// </summary>
    public interface IPageNavigator
    {
        bool Enter();
        bool Leave();
        void LocalizeUI();
    }
}
