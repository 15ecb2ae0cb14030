/*
 * Declares one parameterless method, AuthorizeAndInitialize, that returns an AuthUser.
 */
using SoltaTor.Models;

namespace SoltaTor.Management.Interfaces
{
    public interface IAuthorizationManager
    {
        AuthUser AuthorizeAndInitialize();
    }
}
