/*
 * Holds a character's X and Y coordinates and a size as doubles, all set by the constructor and
 * changeable afterwards.
 */
namespace SeldaDex
{
    public class CharacterPosition
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Size { get; set; }

        public CharacterPosition(double x, double y, double size)
        {
            X = x;
            Y = y;
            Size = size;
        }
    }
}
