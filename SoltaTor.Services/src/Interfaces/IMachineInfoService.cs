/*
 * Declares one parameterless method that returns an id as a string.
 */
namespace SoltaTor.Services.Interfaces
{
    public interface IMachineInfoService
    {
        string GetUniqueId();
    }
}
