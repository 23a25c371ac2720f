/*
 * These hotel enums differ in their starting value: HotelAccountEntryKind and HotelStayStatus
 * start at 1, so their default value 0 matches no named member, while HotelBookingChannel names 0
 * as Unspecified.
 */
namespace Zenvitor.Erp.Application.Operations;
public enum HotelAccountEntryKind { Debit = 1, Credit, Tourism }
public enum HotelBookingChannel { Unspecified = 0, Reception, Phone, Email, Website, Agency, OnlinePlatform, Company, Other }
public enum HotelStayStatus
{
    Reserved = 1,
    CheckedIn,
    CheckedOut,
    Invoiced,
    Cancelled,
    Blocked,
    Confirmed
}
