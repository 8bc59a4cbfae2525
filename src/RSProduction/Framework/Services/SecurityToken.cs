namespace ALNEVIO.RSProduction.Framework.Services
{
    /// <summary>
    /// The rights of a user on an item; the flag constructor grants or denies them all.
    /// </summary>
    public class SecurityToken
    {
        public SecurityToken()
        {
        }

        public SecurityToken(bool all)
        {
            CanExecute = all;
            CanRead = all;
            CanWrite = all;
        }

        public bool CanExecute { get; set; }
        public bool CanRead { get; set; }
        public bool CanWrite { get; set; }
    }
}
