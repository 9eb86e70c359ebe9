/*
 * A class holding only an empty parameterless constructor.
 */
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Startup;


namespace Princess.Utils.Startup.Tasks
{
    public class TestGoogle
    {
        public TestGoogle()
		{
		}
    }

}
