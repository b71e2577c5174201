namespace ObmeLor.Core
{
    /// <summary>
    /// User ID and password pair.
    /// </summary>
    public class Credentials
    {
        public virtual string UserID { get; set; }
        public virtual string Password { get; set; }
        
    }
}
