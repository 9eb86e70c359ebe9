/*
 * A shared counter whose Get pre-increments, so the first id after Reset is 2.
 */
namespace Princess.Game.Server.Veltanor
{
	public static class RequestId
	{
		public static uint Id { get; private set; }

		public static void Reset()
		{
			Id = 1;
		}

		public static uint Get()
		{
			return ++Id;
		}
	}
}
