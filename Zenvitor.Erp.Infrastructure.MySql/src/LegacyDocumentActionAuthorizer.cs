/*
 * Decides whether an operator may perform the "entregas" or "devolucao" action on a document type,
 * and returns that decision with a SHA-256 stamp and the user's profile id. The user row is
 * checked against the caller's login and field rules, then the type's code is read, then the
 * effective profiles are used to search permission keys. When locked is true, every query appends
 * FOR SHARE so the rows read stay share-locked for the transaction.
 */
using Dapper;
using System.Data.Common; using Zenvitor.Erp.Application.Operations; using System.Security.Cryptography;
using System.Text.Json;

namespace Zenvitor.Erp.Infrastructure.MySql;
internal static class LegacyDocumentActionAuthorizer {
 internal sealed record Grant(bool Allowed,string Stamp,decimal? ProfileId);
 private sealed class Account { public int Id {get;set;} public string Login {get;set;}=""; public string ProfileName {get;set;}=""; public int? LoginType {get;set;} public decimal? AccessMode {get;set;} public decimal? ProfileId {get;set;} }
 internal static async Task<Grant> ReadAsync(DbConnection cn,DbTransaction tx,OperatorProfile actor,int typeId,string action,bool locked,CancellationToken ct){ if(actor.Id<=0||string.IsNullOrWhiteSpace(actor.Login)||action is not ("entregas"or"devolucao"))return new(false,"",null); string suffix=locked?" FOR SHARE":"";
  // LIMIT 2 is enough for the count check below to reject an id that returns more than one row.
  var users=(await cn.QueryAsync<Account>(new CommandDefinition("SELECT u.ID Id,COALESCE(u.LOGIN_NOME,'') Login,u.LOGIN_TIPO LoginType,u.OPTACESSO AccessMode,p.ID ProfileId,COALESCE(p.NOME,'') ProfileName\nFROM utilizador u LEFT JOIN utilizador_perfil p ON p.ID=u.PERFIL WHERE u.ID=@id LIMIT 2"+suffix,new{id=actor.Id},tx,cancellationToken:ct))).AsList();
  if(users.Count!=1) return new(false,"",null);
  var user=users[0];
  // AccessMode must be a whole 0, 1 or 2 and ProfileId a whole nonzero value; for example, 1.5
  // fails the Truncate comparison.
  if(!user.Login.Trim().Equals(actor.Login.Trim(),StringComparison.OrdinalIgnoreCase)||user.LoginType!=0||user.AccessMode is null or<0 or>2||user.AccessMode!=Math.Truncate(user.AccessMode.Value)||user.ProfileId is null or 0||user.ProfileId!=Math.Truncate(user.ProfileId.Value))
   return new(false,"",user.ProfileId);
  var code=await cn.ExecuteScalarAsync<string>(new CommandDefinition("SELECT TIPO FROM facturas_tipo WHERE ID=@id"+suffix,new{id=typeId},tx,cancellationToken:ct));
  // A code containing ';' is refused because ';' separates segments in the key pattern
  // "DocTipo;code;action;...".
  if(string.IsNullOrWhiteSpace(code)||code.Contains(';'))return new(false,"",user.ProfileId);
  // '!' is doubled first so the escapes added for '%' and '_' are not escaped again, so "A_1"
  // becomes "A!_1".
  string escaped=code.Replace("!","!!",StringComparison.Ordinal).Replace("%","!%",StringComparison.Ordinal).Replace("_","!_",StringComparison.Ordinal);
  int[] profiles=await LegacyProfileAssignments.ReadEffectiveAsync(cn,tx,actor.Id,user.ProfileId!.Value,locked,ct);
  var matches=(await cn.QueryAsync<string>(new CommandDefinition("SELECT CHAVE FROM navegador_permissoes WHERE UTILIZADOR_PERFIL IN @profiles AND CHAVE LIKE @prefix ESCAPE '!' ORDER BY CHAVE LIMIT 10001"+suffix,new{profiles,prefix="DocTipo;"+escaped+";"+action+";%"},tx,cancellationToken:ct))).AsList();
  // Reading 10001 rows shows the limit was exceeded, and that case is denied instead of judged on
  // a truncated list.
  if(matches.Count>10000)return new(false,"",user.ProfileId);
  // LIKE only narrows the rows and MatchesAction decides. Dedup and sorting ignore case, so the
  // stamp does not depend on row order or letter case.
  var keys=matches.Where(key=>LegacyDocumentPermissionKey.MatchesAction(key,typeId,code,action)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();
  string stamp=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{user.Id,Login=user.Login.Trim().ToUpperInvariant(),user.ProfileId,Profiles=profiles,user.ProfileName,user.LoginType,user.AccessMode,TypeId=typeId,Code=code,Action=action,Keys=keys}))));
  return new(keys.Length!=0,stamp,user.ProfileId); }
}
