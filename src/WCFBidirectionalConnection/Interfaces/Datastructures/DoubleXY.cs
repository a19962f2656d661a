/*
 * A mutable pair of double coordinates used as a 2D vector; the operators build a new instance and
 * leave both operands unchanged, while CopyValueFrom overwrites this instance in place.
 */
using System;

namespace WCFBidirectionalConnection.Interfaces.Datastructures
{
    public class DoubleXY
    {
        public double X { get; set; }
        public double Y { get; set; }

        public DoubleXY()
        {
            X = 0.0;
            Y = 0.0;
        }

        public DoubleXY(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="other"></param>
        public DoubleXY(DoubleXY other) : this(other.X, other.Y) { }

        /// <summary>
        /// Both coordinates use the same numeric format under the current culture, e.g. "F1" on
        /// (1.5, 2) gives "X=1.5, Y=2.0" where the point is the decimal separator.
        /// </summary>
        public string ToString(string fmt)
        {
            return $"X={X.ToString(fmt)}, Y={Y.ToString(fmt)}";
        }

        public double Length()
        {
            // Euclidean distance from the origin, e.g. (3, 4) gives sqrt(9 + 16) = 5.
            return Math.Sqrt(X * X + Y * Y);
        }

        public void CopyValueFrom(DoubleXY second)
        {
            X = second.X;
            Y = second.Y;
        }

        public static DoubleXY operator +(DoubleXY input1, DoubleXY input2)
        {
            return new DoubleXY(input1.X + input2.X, input1.Y + input2.Y);
        }

        public static DoubleXY operator -(DoubleXY input1, DoubleXY input2)
        {
            return new DoubleXY(input1.X - input2.X, input1.Y - input2.Y);
        }

        public static DoubleXY operator *(DoubleXY input1, double c)
        {
            return new DoubleXY(input1.X * c, input1.Y * c);
        }

        /// <summary>
        /// A scalar can stand on either side, e.g. 2 * (1, 3) gives (2, 6).
        /// </summary>
        public static DoubleXY operator *(double c, DoubleXY input1)
        {
            return new DoubleXY(input1.X * c, input1.Y * c);
        }

        /// <summary>
        /// Dividing by 0.0 follows IEEE double rules and gives infinities or NaN, not an exception.
        /// </summary>
        public static DoubleXY operator /(DoubleXY input1, double c)
        {
            return new DoubleXY(input1.X / c, input1.Y / c);
        }
    }
}
