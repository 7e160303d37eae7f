/*
 * Declares an empty internal class that holds no state or behavior.
 */
namespace SmartwallLauncher
{
    internal class GameManager
    {


    }

    

}
