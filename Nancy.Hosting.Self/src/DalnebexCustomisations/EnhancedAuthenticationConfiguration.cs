namespace Nancy.Hosting.Self.DalnebexCustomisations
{
    /// <summary>
    /// Holds the configuration required for Enhanced Authentication
    /// </summary>
    public class EnhancedAuthenticationConfiguration
    {
        /// <summary>
        /// Gets or sets the user mapper that will provide user details
        /// given a windows user name, and return an implementation of IUserIdentity
        /// </summary>
        public IEnhancedWinAuthUserMapper UserMapper { get; set; }
    }
}
