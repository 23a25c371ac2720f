/*
 * Reads and checks the structure of the current MySQL database through information_schema: base
 * tables with their engine and ordered columns, foreign keys grouped with their column pairs, and
 * the tables that carry triggers. The reader fails as soon as a table or column name is not a
 * usable identifier. A separate privilege check confirms that the connected account has explicit
 * global or database-wide SELECT and TRIGGER grants, so the catalog it reads covers the whole
 * database.
 */
namespace Zenvitor.Migration.Core;
internal sealed record TableFingerprint(long Rows, string Sha256);
internal sealed record ForeignOrphans(string Name, string Table, long Count);
internal static class MigrationMetadata
{ internal static string Q(string value) => "`" + value.Replace("`", "``", StringComparison.Ordinal) + "`";
  /// <summary>
  /// Rejects empty names, names longer than 64 characters and names containing control characters
  /// by throwing, and otherwise accepts the value.
  /// </summary>
  internal static void Identifier(string value){ if(string.IsNullOrEmpty(value)||value.Length>64||value.Any(char.IsControl))throw new MigrationValidationException("INVALID_IDENTIFIER","Identificador de tabela/campo inválido.");}
  /// <summary>
  /// The name match ignores case, and the lowercased column names are sorted before comparison, so
  /// column order does not matter. The table must have exactly these four columns, so an extra or
  /// missing column makes it not match.
  /// </summary>
  internal static bool IsLedger(TargetTable table)=>table.Name.Equals("migration_history",StringComparison.OrdinalIgnoreCase)&&table.Columns.Select(c=>c.Name.ToLowerInvariant()).Order(StringComparer.Ordinal).SequenceEqual(new[]{"applied_at_utc","checksum","description","version"});
  internal static async Task RequireTriggerVisibility(global::MySqlConnector.MySqlConnection cn,TargetSchema schema,CancellationToken token){
    // The trigger catalog and table metadata must describe the same complete database. An explicit global or
    // database-wide privilege is therefore required for both SELECT and TRIGGER; any lesser grant
    // could present a partial, apparently true catalogue as though it proved the whole destination.
    string user; await using(var c=new global::MySqlConnector.MySqlCommand("SELECT CURRENT_USER()",cn)){var value=await c.ExecuteScalarAsync(token);user=Convert.ToString(value,global::System.Globalization.CultureInfo.InvariantCulture)!;}
    // CURRENT_USER() yields user@host, so the split uses the last '@' to keep any '@' inside the
    // user part. A result of 0 or -1 means the user part is empty or there is no '@' at all.
    int split=user.LastIndexOf('@');
    if(split<1)throw new MigrationValidationException("TRIGGER_INSPECTION_PERMISSION","Não foi possível comprovar a visibilidade das triggers do destino.");
    // Builds the 'user'@'host' form stored in GRANTEE and doubles single quotes, so app@% becomes
    // 'app'@'%'.
    string grantee="'"+user[..split].Replace("'","''",StringComparison.Ordinal)+"'@'"+user[(split+1)..].Replace("'","''",StringComparison.Ordinal)+"'";
    foreach(var privilege in new[]{"SELECT","TRIGGER"}){
      // Adds the global and the database-level grant counts, so a grant at either level is enough
      // and a total of zero means neither exists.
      await using var c=new global::MySqlConnector.MySqlCommand("SELECT (SELECT COUNT(*) FROM information_schema.USER_PRIVILEGES WHERE GRANTEE=@grantee AND PRIVILEGE_TYPE=@privilege)+(SELECT COUNT(*) FROM information_schema.SCHEMA_PRIVILEGES WHERE GRANTEE=@grantee AND TABLE_SCHEMA=DATABASE() AND PRIVILEGE_TYPE=@privilege)",cn);
      c.Parameters.AddWithValue("@grantee",grantee);c.Parameters.AddWithValue("@privilege",privilege);
      if(Convert.ToInt64(await c.ExecuteScalarAsync(token),global::System.Globalization.CultureInfo.InvariantCulture)==0)throw new MigrationValidationException("CATALOG_INSPECTION_PERMISSION","O Administrador deve fornecer SELECT e TRIGGER explícitos sobre toda a base (ou globais). Permissões parciais ou apenas herdadas não comprovam que o catálogo e todas as tabelas estão visíveis.");
    }
  }
  /// <summary>
  /// The optional transaction lets these reads run inside a caller's open transaction.
  /// </summary>
  internal static async Task<TargetSchema> ReadAsync(global::MySqlConnector.MySqlConnection cn,CancellationToken token,global::MySqlConnector.MySqlTransaction? tx=null)
  {
  var tables=new List<TargetTable>();var columns=new Dictionary<string,List<TargetColumn>>(StringComparer.OrdinalIgnoreCase);
  await using(var c=new global::MySqlConnector.MySqlCommand("SELECT TABLE_NAME,ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE() AND TABLE_TYPE='BASE TABLE' ORDER BY TABLE_NAME",cn,tx))
  await using(var r=await c.ExecuteReaderAsync(token)){while(await r.ReadAsync(token)){var name=r.GetString(0);Identifier(name);tables.Add(new(name,r.IsDBNull(1)?"":r.GetString(1),Array.Empty<TargetColumn>()));columns.Add(name,new());}}
  await using(var c=new global::MySqlConnector.MySqlCommand("SELECT TABLE_NAME,COLUMN_NAME,DATA_TYPE,COLUMN_TYPE,IS_NULLABLE,CHARACTER_MAXIMUM_LENGTH,CHARACTER_OCTET_LENGTH,NUMERIC_PRECISION,NUMERIC_SCALE,DATETIME_PRECISION,CHARACTER_SET_NAME,COLUMN_DEFAULT,EXTRA FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() ORDER BY TABLE_NAME,ORDINAL_POSITION",cn,tx))
  await using(var r=await c.ExecuteReaderAsync(token)){while(await r.ReadAsync(token)){if(columns.TryGetValue(r.GetString(0),out var list)){var name=r.GetString(1);Identifier(name);list.Add(new(name,r.GetString(2),r.GetString(3),r.GetString(4)=="YES",Long(r,5),Long(r,6),Int(r,7),Int(r,8),Int(r,9),Text(r,10),Text(r,11),r.GetString(12)));}}}
  // The table records start with empty column arrays and are rebuilt here with their collected
  // columns, in ordinal order.
  tables=tables.Select(t=>t with{Columns=columns[t.Name]}).ToList();
  var foreign=new List<TargetForeignKey>();
  await using(var c=new global::MySqlConnector.MySqlCommand("SELECT CONSTRAINT_NAME,TABLE_NAME,REFERENCED_TABLE_SCHEMA,REFERENCED_TABLE_NAME,COLUMN_NAME,REFERENCED_COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA=DATABASE() AND REFERENCED_TABLE_NAME IS NOT NULL ORDER BY TABLE_NAME,CONSTRAINT_NAME,ORDINAL_POSITION",cn,tx))
  await using(var r=await c.ExecuteReaderAsync(token)){while(await r.ReadAsync(token)){var name=r.GetString(0);var tableName=r.GetString(1);var existing=foreign.LastOrDefault();if(existing is null||existing.Name!=name||existing.Table!=tableName){existing=new(name,tableName,r.GetString(2),r.GetString(3),new List<ForeignColumn>());foreign.Add(existing);}((List<ForeignColumn>)existing.Columns).Add(new(r.GetString(4),r.GetString(5)));}}
  var triggerTables=new List<string>();
  // DISTINCT lists each table once, however many triggers it has.
  await using(var c=new global::MySqlConnector.MySqlCommand("SELECT DISTINCT EVENT_OBJECT_TABLE FROM information_schema.TRIGGERS WHERE TRIGGER_SCHEMA=DATABASE() ORDER BY EVENT_OBJECT_TABLE",cn,tx))
  await using(var r=await c.ExecuteReaderAsync(token)){while(await r.ReadAsync(token))triggerTables.Add(r.GetString(0));}
  return new(tables,foreign,triggerTables);
  }
  /// <summary>
  /// Each helper maps NULL to null and otherwise converts the raw value with the invariant culture.
  /// </summary>
  private static string? Text(global::MySqlConnector.MySqlDataReader r,int i)=>r.IsDBNull(i)?null:r.GetString(i);private static int? Int(global::MySqlConnector.MySqlDataReader r,int i)=>r.IsDBNull(i)?null:Convert.ToInt32(r.GetValue(i),global::System.Globalization.CultureInfo.InvariantCulture);private static long? Long(global::MySqlConnector.MySqlDataReader r,int i)=>r.IsDBNull(i)?null:Convert.ToInt64(r.GetValue(i),global::System.Globalization.CultureInfo.InvariantCulture);
}
