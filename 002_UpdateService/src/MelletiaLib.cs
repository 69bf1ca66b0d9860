namespace UpdateService
{
    class MelletiaLib
    {
         
    }
}
