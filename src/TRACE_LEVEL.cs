/*
 * Three trace levels with no explicit values, numbered 0, 1 and 2 in declaration order.
 */
namespace RalvaTro
{
	public enum TRACE_LEVEL
	{
		ERROR,
		INFO,
		ALL
	}
}
