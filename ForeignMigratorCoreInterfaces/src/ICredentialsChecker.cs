namespace ForeignMigratorCore
{
    /// <summary>
    /// Migration scout check credentialis for remoting connection
    /// Scout need trust store for checking credentials
    /// </summary>
    public interface ICredentialsChecker
    {
        /// <summary>
        /// Check connection credentials
        /// </summary>
        /// <param name="user">user name</param>
        /// <param name="password">password</param>
        /// <exception cref="ConnectionException">if connection not established</exception>
        void checkCredentials(string user, string password);
    }
}
