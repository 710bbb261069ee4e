/*
 * Creates the shared static server on port 25567, then hands control to Run.
 */
using System.IO.Compression;

namespace GrowaloneServerV1
{
	class Program
	{
		public static Server Server;
		static void Main(string[] args)
		{
			Server = new Server(25567); //Port
			Server.Run();
		}
	}
}
