namespace RenbeRel.Models
{
    /// <summary>
    /// Error reply; the text fields may be null and then print empty in ToString.
    /// </summary>
    public class ErrorResponse
    {
        /// <summary>
        /// Error Code.
        /// </summary>
        public string code { get; set; }

        /// <summary>
        /// Error Message.
        /// </summary>
        public string message { get; set; }

        /// <summary>
        /// Error Details.
        /// </summary>
        public string details { get; set; }
        /// <summary>
        /// HTTP status of the failed call, printed last by ToString.
        /// </summary>
        public int httpErrorCode { get; set; }

        public override string ToString()
        {
            return string.Format("code={0},message={1},details={2},httpErrorCode={3}", code, message, details, httpErrorCode.ToString());
        }
    }
}
