namespace ServiceCensusCore.RequestResponseEntities
{
    /// <summary>
    /// The result of a request and, when the caller must go somewhere else, the URL to redirect to.
    /// </summary>
    public class StandardResponse
    {
        public bool Result { get; set; }
        public string Redirect { get; set; }
    }
}
