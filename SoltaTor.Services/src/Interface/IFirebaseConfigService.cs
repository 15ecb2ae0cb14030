/*
 * Declares one lookup that takes an id string and returns a UserInfo.
 */
using SoltaTor.Models;

namespace SoltaTor.Services.Interface
{
    public interface IFirebaseConfigService
    {
        UserInfo GetUserById(string id);
    }
}
