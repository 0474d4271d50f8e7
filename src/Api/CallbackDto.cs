/*
 * Plain data holder with one settable Endpoint string.
 */
namespace App.Api
{
    public class CallbackDto
    {
        public string Endpoint { get; set; }
    }
}
