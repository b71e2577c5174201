namespace ObmeLor.Core
{
    /// <summary>
    /// User ID and password pair.
    /// </summary>
    public class Credentials
    {
        public virtual string UserID { get; set; }
        public virtual string Password { get; set; }

        /// <summary>
        /// The kind of program, its version and the session it logged in under, sent with each
        /// request to a server.
        /// </summary>
        public Platform Platform { get; set; }
        public string Version { get; set; }
        public Guid Session { get; set; }
    }
}
