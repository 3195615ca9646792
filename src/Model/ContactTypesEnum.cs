/*
 * Defines five contact kinds; an unassigned ContactTypesEnum defaults to Main, value zero.
 */
namespace Quaratra.Model
{
    public enum ContactTypesEnum
    {
        Main,
        Driver,
        GarbageCollection,
        Manager,
        Empty
    }
}
