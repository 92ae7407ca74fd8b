/*
 * Declares an empty usb_func class in the BelnoVo namespace, with no members yet.
 */
using System.Timers;
using usb_hid_dev;

namespace BelnoVo
{
    class usb_func
    {
    }
}
