/*
 * Mutable integer pair; Zero and One are instance properties, so reading them needs an existing
 * Point.
 */
namespace GrowaloneServerV1
{
	public struct Point
	{
		public int x;
		public int y;
		public Point Zero
		{
			get
			{
				return new Point(0, 0);
			}
		}
		public Point One
		{
			get
			{
				return new Point(1, 1);
			}
		}
		public Point(int X, int Y)
		{
			x = X;
			y = Y;
		}
	}
}
