/*
 * Declares an empty internal model class that has no members and is not referenced here.
 */
namespace UpdateService.Models
{
  class Update
  {
  }
}
