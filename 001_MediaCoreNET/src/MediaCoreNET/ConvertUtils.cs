/*
 * Declares an empty public utility class with no members.
 */
namespace MediaCoreNET
{
    public class ConvertUtils
    {
    }
}
