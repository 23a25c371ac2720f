/*
 * Shared helpers for the human-resources service: attendance validation, vacation-map working-day
 * counts, range and format checks, and the row shapes used for employee, seller and record
 * imports. ValidatePoint runs inside the caller's connection and transaction and uses Load to
 * fetch the contracts, vacations and attendance around the point's date. GetVacationMapAsync runs
 * through ReadAsync, checks the access flag, then counts each vacation's working days from the
 * contracts and holidays in the window.
 */
using System.Data;
using System.Net.Http.Headers;
using System.Text.Json;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;
namespace Zenvitor.Erp.Infrastructure.MySql;
public sealed partial class MySqlHumanResourcesService:IHumanResourcesService{
static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
/// <summary>
/// Each text column is wrapped in COALESCE so the non-nullable string properties of
/// EmployeeImportSource receive "" rather than null, and the aliases match those property names for
/// Dapper's mapping.
/// </summary>
static readonly string EmployeeImportSelect="""
SELECT r.id Id,COALESCE(r.Numero,'') Code,COALESCE(r.Nome,'') Name,COALESCE(r.NIF,'') TaxId,
    COALESCE(r.BI,'') IdentityNumber,CAST(r.DataNascimento AS CHAR) BirthDateText,COALESCE(r.INSSnr,'') SocialSecurityNumber,
    COALESCE(r.MoradaRua,'') Address,r.idCliente LegacyEntityId
FROM rhfuncionarios r
""";
static async Task ValidatePoint(System.Data.Common.DbConnection db,System.Data.Common.DbTransaction tx,HrAttendance point,CancellationToken token){
Require(!point.IsUnjustified||point.Status==HrAttendanceKind.UnpaidAbsence,"Assinale ausência injustificada apenas num registo explícito de falta não paga.");
// An absence must carry no entry, no exit and a zero break, while a presence needs distinct entry
// and exit times and positive computed hours.
Require(ValidDate(point.Date)&&Enum.IsDefined(point.Status)&&point.Notes.Length<=255&&(point.Status!=HrAttendanceKind.Presence?point.Entry is null&&point.Exit is null&&point.BreakMinutes==0:point.Entry is not null&&point.Exit is not null&&point.Entry!=point.Exit&&point.BreakMinutes>=0&&PayrollCalculation.AttendanceHours(point)>0),"Confira o ponto. A saída no dia seguinte é aceite quando é anterior à entrada e o intervalo deve ser inferior ao turno.");
// A cancelled point only has to pass the format checks above, so it can be stored without
// contract, vacation, duplicate or overlap checks.
if(point.Cancelled)return;
Require((await Load<HrContract>(db,tx,point.EmployeeId,point.Date,point.Date,token)).Count>0,"O ponto está fora da vigência do contrato.");
Require(!(await Load<HrVacation>(db,tx,point.EmployeeId,point.Date,point.Date,token)).Any(item=>item.Status==HrVacationStatus.Approved),"Há férias aprovadas nesta data.");
// The window spans the day before through the day after, so shifts that cross midnight on
// neighbouring days can be compared.
var neighbouring=await Load<HrAttendance>(db,tx,point.EmployeeId,point.Date.AddDays(-1),point.Date.AddDays(1),token);
Require(!neighbouring.Any(item=>item.Id!=point.Id&&!item.Cancelled&&item.Date==point.Date),"Já existe um ponto deste funcionário neste dia.");
if(point.Status!=HrAttendanceKind.Presence)return;
var interval=Shift(point);
// Intervals are half-open: a previous-day shift 22:00–06:00 ends at 06:00 on this date, so a point
// starting at 06:00 gives 06:00<06:00, which is false, and no overlap is reported.
Require(!neighbouring.Where(item=>item.Id!=point.Id&&!item.Cancelled&&item.Status==HrAttendanceKind.Presence&&item.Date!=point.Date).Select(Shift)
.Any(other=>interval.Start<other.End&&interval.End>other.Start),"O turno cruza outro registo de ponto do mesmo funcionário.");
}
/// <summary>
/// An exit earlier than the entry means the shift ends the next day, so 22:00–06:00 on the 5th
/// becomes the 5th at 22:00 through the 6th at 06:00.
/// </summary>
static (DateTime Start,DateTime End) Shift(HrAttendance point){var start=point.Date.ToDateTime(point.Entry!.Value);var end=point.Date.ToDateTime(point.Exit!.Value);return (start,end<start?end.AddDays(1):end);}
/// <summary>
/// The vacation is clipped to the requested window, and a day counts only if it is not a holiday
/// and some contract covers it with hours scheduled on that weekday.
/// </summary>
private static int WorkingDays(HrVacation item,DateOnly from,DateOnly through,IEnumerable<HrContract> contracts,IReadOnlySet<DateOnly> holidays)=>PayrollCalculation.Days(item.Start>from?item.Start:from,item.End<through?item.End:through).Count(day=>!holidays.Contains(day)&&contracts.Any(contract=>PayrollCalculation.Covers(contract,day)&&contract.HoursOn(day.DayOfWeek)>0));
public Task<IReadOnlyList<HrVacationMapRow>> GetVacationMapAsync(DateOnly from,DateOnly through,CancellationToken token=default)=>ReadAsync<IReadOnlyList<HrVacationMapRow>>(async(db,tx,access)=>{
Require(access.Time&&ValidDate(from)&&ValidDate(through)&&from<=through,"Sem permissão ou intervalo válido para o mapa de férias.");
var contracts=(await Load<HrContract>(db,tx,null,from,through,token)).ToLookup(item=>item.EmployeeId);
var holidays=(await Load<HrHoliday>(db,tx,null,from,through,token)).Select(item=>item.Date).ToHashSet();
// Cancelled vacations are dropped, and an employee with no contract in the window gets an empty
// lookup group, so all of that vacation's days count as zero.
return(await Load<HrVacation>(db,tx,null,from,through,token)).Where(item=>item.Status!=HrVacationStatus.Cancelled).Select(item=>new HrVacationMapRow(item,WorkingDays(item,from,through,contracts[item.EmployeeId],holidays))).ToArray();},token);
static DateOnly Max(DateOnly first,DateOnly second)=>first>second?first:second;
static DateOnly Min(DateOnly first,DateOnly second)=>first<second?first:second;
/// <summary>
/// Rounds halves away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
/// </summary>
static decimal Money(decimal value)=>Math.Round(value,2,MidpointRounding.AwayFromZero);
static bool ValidText(string value,int max)=>!string.IsNullOrWhiteSpace(value)&&value.Length<=max;
static bool ValidDate(DateOnly value)=>value.Year is>=1900 and<=2199;
/// <summary>
/// Both bounds are inclusive, so 0 and exactly one billion are allowed and negative amounts are
/// not.
/// </summary>
static bool ValueAllowed(decimal value)=>value is>=0 and<=1000000000;
readonly record struct RecordRange(long?Employee,string?Key,DateOnly?Start,DateOnly?End);
sealed record RecordRow(long Id,int Version,string Data);
sealed record PeriodRow(long Id,DateTime Month,long Status,string Data,string Operator,string Reason,long Kind,DateTime?RunDate);
sealed class EmployeeImportSource{
public int Id{get;set;}
public string Code{get;set;}="";
public string Name{get;set;}="";
public string TaxId{get;set;}="";
public string IdentityNumber{get;set;}="";
public string? BirthDateText{get;set;}
public string SocialSecurityNumber{get;set;}="";
public string Address{get;set;}="";
public int? LegacyEntityId{get;set;}
}
sealed record ImportSeller(int?Id,bool Created,string Message);
/// <summary>
/// A distinct exception type lets a catch block separate seller-association failures from other
/// errors while keeping the message.
/// </summary>
sealed class SellerAssociationFailure(string message):Exception(message);
sealed class ImportSellerRow{
public int Id{get;set;}
public string Code{get;set;}="";
public string Name{get;set;}="";
public string TaxId{get;set;}="";
public int?Inactive{get;set;}
public int?EmployeeFlag{get;set;}
public int?ThirdPartyFlag{get;set;}
}
private static readonly string[] ContractRubricFields=["RubVencimento","RubAvenca","RubAtavio","RubFalta","RubAlimentacao","RubTransporte","RubPremio","RubIRT","RubSSocial","RubAdiantamentos","RubAbonoFamilia","RubSubsFalhas","RubSubsFuncao","RubSubsFerias","RubSubsNatal","RubReembolso","RubRendaCasa","RubCompRescisao","RubHorasExtra"];
sealed partial record LaborContractSnapshot(int SourceId,int LegacyEmployeeId,int?SourceTypeId,HrEmploymentHistoryPeriod Period);
}
