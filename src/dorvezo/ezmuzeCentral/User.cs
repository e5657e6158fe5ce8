/*
 * Three plain data classes: a user record with email-confirmation fields and an auth key, a
 * request with name and password, and a reply with user id, name and key.
 */
using System;

namespace dorvezo.ezmuzeCentral
{
    public class User
    {
        /// <summary>
        /// Each new instance gets a fresh Guid unless this is overwritten.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public String Name { get; set; }

        public String Email { get; set; }
        public String UserSalt { get; set; }

        public String Password { get; set; }

        public Guid EmailAuthentication { get; set; }
        public bool EmailAuthenticated { get; set; }
        public String AuthKey { get; set; }
    }
    public class AuthReturn
    {
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string AuthKey { get; set; }
    }
    public class AuthRequest
    {
        public String Name { get; set; }
        public String Password { get; set; }
    }
}
