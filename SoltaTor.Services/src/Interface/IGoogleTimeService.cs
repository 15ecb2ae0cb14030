/*
 * Declares one asynchronous method whose task yields a TimeDate value.
 */
using System.Threading.Tasks;
using SoltaTor.Models;

namespace SoltaTor.Services.Interface
{
    public interface IGoogleTimeService
    {
        Task<TimeDate> GetGoogleDateNowAsync();
    }
}
