/*
 * Lists the fridge models by range and by comms ability: none, one-way or two-way.
 */
namespace MIDEREX.LINX.FridgeModule.Models
{
    public enum FridgeType
    {
        UnknownNoComms,
        ClassicBlueNoComms,
        ClassicBlueOneWay,
        ClassicBlackTwoWay,
        ElementsOneWay,
        ElementsTwoWay,
    }
}
