/*
 * Six reservation sections with fixed integer values, Identity first as zero and default.
 */
namespace Zenvitor.Erp.Desktop.Controls;

internal enum HotelReservationSection
{
    Identity = 0,
    Dates = 1,
    Occupancy = 2,
    Rate = 3,
    Guest = 4,
    Finance = 5,
}
