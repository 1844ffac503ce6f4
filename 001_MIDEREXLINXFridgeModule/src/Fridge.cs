/*
 * Declares an empty class that holds no fridge data, with only a parameterless constructor.
 */
namespace MIDEREX.LINX.FridgeModule
{
    public class Fridge
    {
        public Fridge()
        {
        }
    }
}
