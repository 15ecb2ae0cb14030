using System;

namespace SoltaTor.Models
{
    /// <summary>A user record in the Firebase database.</summary>
    public class UserInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public DateTime ExpirationDate { get; set; }
    }
}
