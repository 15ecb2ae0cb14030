namespace SoltaTor.Models
{
    /// <summary>The user a licence check let in. Id is the machine fingerprint.</summary>
    public class AuthUser
    {
        public AuthUser()
        {
        }

        public AuthUser(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
    }
}
