/*
 * Declares one parameterless method that returns an AuthUser.
 */
using SoltaTor.Models;

namespace SoltaTor.Services.Interfaces
{
    public interface IAuthorizationService
    {
        AuthUser AuthenticateUser();
    }
}
