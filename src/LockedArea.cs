/*
 * Holds three integer coordinates as a value type, set together by the constructor.
 */
namespace GrowaloneServerV1
{
	public struct LockedArea
	{
		public int x;
		public int y;
		public int z;
		public LockedArea(int X, int Y, int Z)
		{
			x = X;
			y = Y;
			z = Z;
		}
	}
}
