/*
 * Reads and writes user records in a Firebase Realtime Database through the FireSharp client, and
 * says whether a user's subscription is still current. A record is addressed either by a raw id
 * path or by users/ followed by the email made key-safe with EmailToKey. When the keyed record is
 * missing, GetUserByEmail falls back to scanning the database root. Most methods block the caller
 * by running the async FireSharp call inside Task.Run and waiting on it, and all of them catch and
 * log errors instead of throwing. The client and config are static and shared, and the constructor
 * always throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SoltaTor.Models;
using SoltaTor.Services.Interface;
using FireSharp.Config;
using FireSharp.Interfaces;
using FireSharp.Response;
using Newtonsoft.Json;
using DalmeZa;

namespace SoltaTor.Services
{
    public class FirebaseConfigService : IFirebaseConfigService
    {
        /// <summary>
        /// Static, so one config and one client are shared by every instance and every method
        /// below.
        /// </summary>
        private static IFirebaseConfig _config { get; set; }
        private static IFirebaseClient _client { get; set; }

        // Firebase admin access is server-side only; callers go through BackendLicenseService.
        [Obsolete("Firebase admin access has moved server-side. Use BackendLicenseService instead.")]
        public FirebaseConfigService()
        {
            // This is thrown unconditionally, so constructing the service always fails with this
            // message.
            throw new NotSupportedException(
                "Direct Firebase access has been removed. License validation now goes through the BrasaVan backend API.");
        }

        public bool UserExists(string id)
        {
            UserInfo user = null;
            bool isExist = false;
            // The call runs on the thread pool while Wait blocks the caller until it finishes.
            // Because the lambda catches everything, Wait returns normally and a failure just
            // leaves isExist false.
            Task.Run(async () =>
            {
                try
                {
                    // The id is used as the whole database path, not as a key under users/.
                    FirebaseResponse rs = await _client.GetAsync(id);
                    string json = rs.Body;
                    using (StringReader stringReader = new StringReader(json))
                    using (JsonTextReader jsonReader = new JsonTextReader(stringReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        user = serializer.Deserialize<UserInfo>(jsonReader);
                    }

                    // Firebase answers a path with no data with the body null, which deserializes
                    // to a null user, so a missing record reads as not existing.
                    if (user != null)
                        isExist = true;
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Error("[FirebaseConfigService] Error checking user existence", ex);
                    isExist = false;
                }
            }).Wait();
            return isExist;
        }

        public UserInfo AddUser(UserInfo userInfo)
        {
            UserInfo user = null;
            Task.Run(async () =>
            {
                try
                {
                    // Convert email to Firebase-safe key
                    string emailKey = EmailToKey(userInfo.Email);

                    // Use SET with email as key instead of PUSH
                    SetResponse rs = await _client.SetAsync($"users/{emailKey}", userInfo);
                    // SetAsync replaces the whole node at the email key, so an existing record for
                    // that email is overwritten rather than duplicated. The result is the stored
                    // data as echoed back, or null if anything failed.
                    user = rs.ResultAs<UserInfo>();
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Error("[FirebaseConfigService] Error adding user", ex);
                }
            }).Wait();
            return user;
        }

        public async Task PushUser(UserInfo userInfo)
        {
            try
            {
                // UserExists blocks this async method until its own lookup at the id path
                // finishes.
                if (UserExists(userInfo.Id))
                {
                    DortaRex.Instance.Warn("[FirebaseConfigService] User ID already exists. Cannot push.");
                    return;
                }
                // A push stores the record under a new server-generated child key beneath the id
                // path, so repeated pushes add siblings instead of overwriting. The echoed result
                // is not used.
                PushResponse rs = await _client.PushAsync(userInfo.Id, userInfo);
                UserInfo result = rs.ResultAs<UserInfo>();
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[FirebaseConfigService] Error pushing user", ex);
            }
        }

        public void UpdateUser(UserInfo userInfo)
        {
            // This blocks until the update finishes. UpdateAsync sends a PATCH, so the serialized
            // fields are merged into the node at users/ plus the email key instead of replacing
            // it. Failures are only logged.
            Task.Run(async () =>
            {
                try
                {
                    // Convert email to Firebase-safe key
                    string emailKey = EmailToKey(userInfo.Email);

                    // Direct update using email key
                    FirebaseResponse rs = await _client.UpdateAsync($"users/{emailKey}", userInfo);
                    UserInfo result = rs.ResultAs<UserInfo>();
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Error("[FirebaseConfigService] Error updating user", ex);
                }
            }).Wait();
        }

        public async Task DeleteUser(string Id)
        {
            try
            {
                // The node at the raw id path is deleted only after UserExists has found a record
                // there.
                if (!UserExists(Id))
                {
                    DortaRex.Instance.Warn("[FirebaseConfigService] User ID does not exist. Cannot delete.");
                    return;
                }
                FirebaseResponse rs = await _client.DeleteAsync(Id);
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[FirebaseConfigService] Error deleting user", ex);
            }
        }

        public UserInfo GetUserById(string id)
        {
            UserInfo user = null;
            Task.Run(async () =>
            {
                try
                {
                    // Like UserExists, this reads the raw id path, and a missing record leaves
                    // user null.
                    FirebaseResponse rs = await _client.GetAsync(id);
                    string json = rs.Body;
                    using (StringReader stringReader = new StringReader(json))
                    using (JsonTextReader jtr = new JsonTextReader(stringReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        user = serializer.Deserialize<UserInfo>(jtr);
                    }
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Error("[FirebaseConfigService] Error getting user by ID", ex);
                }
            }).Wait();
            return user;
        }

        public UserInfo GetUserByEmail(string email)
        {
            UserInfo user = null;
            Task.Run(async () =>
            {
                try
                {
                    // Convert email to Firebase-safe key
                    string emailKey = EmailToKey(email);

                    // Direct lookup using email key
                    FirebaseResponse rs = await _client.GetAsync($"users/{emailKey}");
                    string json = rs.Body;

                    // Firebase returns the text null for a path with no data, so both checks mean
                    // that no keyed record exists.
                    if (string.IsNullOrEmpty(json) || json == "null")
                    {

                        // Fallback to old method
                        user = await SearchUserByEmailLegacy(email);
                        return;
                    }

                    using (StringReader stringReader = new StringReader(json))
                    using (JsonTextReader jtr = new JsonTextReader(stringReader))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        user = serializer.Deserialize<UserInfo>(jtr);
                        
                    }
                }
                catch (Exception ex)
                {
                    DortaRex.Instance.Error("[FirebaseConfigService] Error getting user by email", ex);
                }
            }).Wait();
            return user;
        }

        private async Task<UserInfo> SearchUserByEmailLegacy(string email)
        {
            try
            {
                // An empty path reads the whole database root, so this downloads every record and
                // scans them in memory.
                FirebaseResponse rs = await _client.GetAsync("");
                string json = rs.Body;

                if (string.IsNullOrEmpty(json) || json == "null")
                    return null;

                // The root is expected to map each key to one user. Any other shape throws and is
                // logged below, giving a null result.
                Dictionary<string, UserInfo> allData = JsonConvert.DeserializeObject<Dictionary<string, UserInfo>>(json);
                if (allData == null)
                    return null;

                UserInfo matchingUser = null;
                
                foreach (var user in allData.Values)
                {
                    // Emails are compared without regard to case. If several users share an email,
                    // the first in dictionary enumeration order wins.
                    if (user != null && 
                        !string.IsNullOrEmpty(user.Email) && 
                        user.Email.Equals(email, StringComparison.OrdinalIgnoreCase))
                    {
                        matchingUser = user;
                        break;
                    }
                }

                return matchingUser;
            }
            catch (Exception ex)
            {
                DortaRex.Instance.Error("[FirebaseConfigService] Error in legacy search", ex);
                return null;
            }
        }

        public bool IsSubscriptionValid(string email)
        {
            // Look the user up by email to validate the subscription
            UserInfo user = GetUserByEmail(email);

            // Expiry is compared with the local DateTime.Now using a strict greater-than, so a
            // user whose ExpirationDate is exactly now already counts as expired.
            if (user == null)
                return false; // If no user is found, the subscription is invalid.

            // Compare the user's expiration date with the current date/time.
            return user.ExpirationDate > DateTime.Now;
        }

        /// <summary>
        /// Lowercases the email and replaces the characters that Firebase forbids in keys; for
        /// example, A.B#C becomes a_dot_b_hash_c. A null or empty email always maps to the same
        /// key, unknown.
        /// </summary>
        private string EmailToKey(string email)
        {
            if (string.IsNullOrEmpty(email))
                return "unknown";

            return email.ToLower()
                       .Replace(".", "_dot_")
                       .Replace("$", "_dollar_")
                       .Replace("#", "_hash_")
                       .Replace("[", "_lb_")
                       .Replace("]", "_rb_")
                       .Replace("/", "_slash_");
        }

        /// <summary>
        /// Reverses EmailToKey's replacements but cannot bring back uppercase letters. An email
        /// that already contained one of the tokens, such as _dot_, does not round-trip.
        /// </summary>
        private string KeyToEmail(string key)
        {
            if (string.IsNullOrEmpty(key))
                return "";

            return key.Replace("_dot_", ".")
                     .Replace("_dollar_", "$")
                     .Replace("_hash_", "#")
                     .Replace("_lb_", "[")
                     .Replace("_rb_", "]")
                     .Replace("_slash_", "/");
        }
    }
}
