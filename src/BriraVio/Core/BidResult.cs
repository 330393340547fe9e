namespace BriraVio.Core
{
    /// <summary>
    /// Returns the outcome and message of a bid.
    /// </summary>
    public class BidResult
    {
        public bool Success { get; }
        public string Message { get; }

        public BidResult(bool success, string message)
        {
            Success = success;
            Message = message;
        }
    }
}
