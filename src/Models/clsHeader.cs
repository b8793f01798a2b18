namespace OrderSupport.Models
{
    /// <summary>
    /// One HTTP header, added to a request by libRequest's header overloads.
    /// </summary>
    public class clsHeader
    {
        public string key { get; set; }
        public string value { get; set; }
    }
}
