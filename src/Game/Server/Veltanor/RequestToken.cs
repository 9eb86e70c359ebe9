/*
 * Joins the server time and id with an underscore; for example, 500 and 2 give "500_2".
 */
namespace Princess.Game.Server.Veltanor
{
	public static class RequestToken
	{
		public static string Get(ulong servertime, uint id)
		{
			return string.Format("{0}_{1}", servertime, id);
		}
	}
}
