/*
 * Declares an empty internal class with no members.
 */
namespace CYSAREN.ChartEngine.Drawing;

class TrendLine
{
}
