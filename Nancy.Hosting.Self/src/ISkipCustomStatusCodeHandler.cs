namespace Nancy.Hosting.Self
{
    /// <summary>
    /// Marks a response that custom status code handlers must leave as it is.
    /// </summary>
    public interface ISkipCustomStatusCodeHandler
    {
    }
}
