/*
 * Error page model; ShowRequestId is false for a null or empty RequestId.
 */
namespace Dalveza.Server.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    }
}
