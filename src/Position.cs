/*
 * Four placement choices with no explicit values, numbered 0 to 3 in declaration order.
 */
namespace RalvaTro
{
	public enum Position
	{
		CenterHorizontal,
		CenterDiagonal,
		TopHorizontal,
		BottomHorizontal
	}
}
