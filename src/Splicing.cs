namespace GrowaloneServerV1
{
	public struct SpliceIngredients
	{
		public int FirstIngredient;
		public int SecondIngredient;
		public SpliceIngredients(int f1, int f2)
		{
			FirstIngredient = f1;
			SecondIngredient = f2;
		}
	}
	public struct SpliceData
	{
		public int result;
		public int growTime;
		public SpliceData(int res, int gt)
		{
			result = res;
			growTime = gt;
		}
	}
}
