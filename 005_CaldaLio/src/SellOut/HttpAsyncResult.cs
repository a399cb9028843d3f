namespace CaldaLio.SellOut
{
    /// <summary>
    /// Outcome of one AsyncHelper request: the reply body, and whether it counts as an error.
    /// </summary>
    public class HttpAsyncResult
    {
        public bool IsError { get; set; }
        public string ErrorMessage { get; set; }
        public string szResponse { get; set; }
    }
}
