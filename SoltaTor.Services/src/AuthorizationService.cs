/*
 * Identifies the current user by looking up this machine's unique id through the Firebase config
 * service. It returns null when no user record matches, and otherwise pairs that id with the
 * stored name.
 */
using SoltaTor.Identity;
using SoltaTor.Models;
using SoltaTor.Services.Interface;
using SoltaTor.Services.Interfaces;

namespace SoltaTor.Services
{
    public class AuthorizationService : IAuthorizationService
    {
        /// <summary>
        /// Evaluated once, when the class is first used, and shared by every instance;
        /// AuthenticateUser itself does not read it.
        /// </summary>
        public static string FINGERPRINT = FingerPrint.Value();

        private readonly IMachineInfoService _machineInfoService;
        private readonly IFirebaseConfigService _firebaseConfig;

        public AuthorizationService(IMachineInfoService machineInfoService, IFirebaseConfigService firebaseConfig)
        {
            _machineInfoService = machineInfoService;
            _firebaseConfig = firebaseConfig;
        }

        public AuthUser AuthenticateUser()
        {
            var uniqueId = _machineInfoService.GetUniqueId();
            var userInfo = _firebaseConfig.GetUserById(uniqueId);
            if (userInfo == null) return null;

            return new AuthUser(uniqueId, userInfo.Name);
        }
    }
}
