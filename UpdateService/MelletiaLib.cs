/*
 * Declares an empty internal class that has no members and is not referenced by the other code
 * shown.
 */
namespace UpdateService
{
    class MelletiaLib
    {
         
    }
}
