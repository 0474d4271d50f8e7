/*
 * Plain data holder carrying a single integer StatusId value.
 */
namespace App.Api
{
    public class SetDeviceStatusDto
    {
        public int StatusId { get; set; }
    }
}
