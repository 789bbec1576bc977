/*
 * Declares an empty class whose instance PLXWrapper's constructor takes.
 */
namespace stlibs
{
    public class stlibs
    {
    }
}
