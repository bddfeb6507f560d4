/*
 * Declares an empty public class that has no members or behavior.
 */
namespace DorriroInstaller
{
    public class PlaceholderStub
    {
    }
}
