namespace Dorriro
{
    // A wizard page of MainForm. Leave returns false to keep the user on the page.
    public interface IPageNavigator
    {
        bool Enter();
        bool Leave();
        void LocalizeUI();
    }
}
