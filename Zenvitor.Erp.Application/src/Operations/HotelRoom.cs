/*
 * Declares two immutable records: a set of hotel permission flags, and a room's data with two
 * computed display texts.
 */
namespace Zenvitor.Erp.Application.Operations;

/// <summary>
/// The last three flags default to false, so positional construction may omit them.
/// </summary>
public sealed record HotelAccess(bool Map,bool List,bool ViewStays,bool AddStay,bool EditStay,bool ChangeStatus,bool Move,bool Swap,bool Block,bool ViewRooms,bool AddRoom,bool EditRoom,bool Catalogs,bool ViewAccounts,bool Print,bool Transfers,bool EditCatalogs,bool PostDebits=false,bool PostCredits=false,bool CloseAccounts=false);
/// <summary>
/// Display joins Number and TypeName, then trims trailing spaces and middle dots, so an empty
/// TypeName turns "101 · " into "101". Cleaning picks one of two fixed labels from NeedsCleaning.
/// </summary>
public sealed record HotelRoom{public int Id{get;init;} public string Number{get;init;}="";public string GroupName{get;init;}="";public int TypeId{get;init;} public string TypeName{get;init;}="";public int StateId{get;init;} public string StateName{get;init;}="";public bool CanReserve{get;init;} public bool CanHost{get;init;} public int Beds{get;init;}=1;public int Adults{get;init;}=1;public int Children{get;init;} public string Phone{get;init;}="";public string Rubric{get;init;}="";public string Notes{get;init;}="";public decimal Price1{get;init;} public decimal Price2{get;init;} public decimal Price3{get;init;} public DateTime? LastCleaned{get;init;} public bool NeedsCleaning{get;init;} public string Cleaning=>NeedsCleaning?"Por limpar":"Limpo";public string Display=>$"{Number} · {TypeName}".TrimEnd(' ','·');}
