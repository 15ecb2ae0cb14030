/*
 * Declares one parameterless method, StartBackendProcess, that returns a bool.
 */
namespace SoltaTor.Services.Interfaces
{
    public interface IBackendProcessService
    {
        bool StartBackendProcess();
    }
}
