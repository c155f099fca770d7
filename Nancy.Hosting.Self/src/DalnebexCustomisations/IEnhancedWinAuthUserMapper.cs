namespace Nancy.Hosting.Self.DalnebexCustomisations
{
    using Nancy.Security;

    /// <summary>
    /// Provides mapping between windows user names and <see cref="IUserIdentity"/> users
    /// </summary>
    public interface IEnhancedWinAuthUserMapper
    {
        /// <summary>
        /// Retrieves the users details
        /// </summary>
        /// <returns><see cref="IUserIdentity"/> instance</returns>
        IUserIdentity GetUserFromWindowsUsername(string windowsUserName);
    }
}
