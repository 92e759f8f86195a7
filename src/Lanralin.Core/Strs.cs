/*
 * Holds one named string constant whose value equals its name.
 */
namespace Lanralin.Core
{
	public static class Strs
	{
		public const string solvelin = "solvelin";
	}
}
