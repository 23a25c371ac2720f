/*
 * Publishes inventory counts to a remote MySQL database and downloads them back, using connection
 * details fetched from a discovery endpoint. Settings and the API secret come from injected
 * providers, are checked by Validate, and are used by Connect to request connection details over
 * HTTPS. Connect accepts only an allowed remote host and returns an open connection. ExportAsync
 * holds a named MySQL lock, opens a serializable transaction, and either reuses an identical
 * existing count or inserts a new header and its lines. Both the reuse check and the post-insert
 * check read rows through ReadRows.
 */
using System.Net;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zenvitor.Erp.Application.Operations;
using Dapper;
using MySqlConnector;

namespace Zenvitor.Erp.Infrastructure.MySql;

/// <summary>Cloud inventory adapter. It discovers the remote database through a whitelisted GET request and publishes under a named database lock inside a serializable transaction.</summary>
public sealed class LegacyInventoryCloudTransport : IInventoryCloudTransport
{
    /// <summary>
    /// Shared client used when none is injected; with redirects off, the request cannot follow a
    /// redirect away from the host that Validate approved.
    /// </summary>
    private static readonly HttpClient DefaultHttp = new(new HttpClientHandler { AllowAutoRedirect=false, UseCookies=false }) { Timeout=TimeSpan.FromSeconds(12) };
    private readonly Func<CancellationToken,Task<InventoryCloudSettings?>> settingsProvider;
    private readonly Func<string,CancellationToken,Task<string?>> secretProvider;
    private readonly HttpClient? http;
    public LegacyInventoryCloudTransport(Func<CancellationToken,Task<InventoryCloudSettings?>> settingsProvider,Func<string,CancellationToken,Task<string?>> secretProvider,HttpClient? httpClient=null){this.settingsProvider=settingsProvider;this.secretProvider=secretProvider;http=httpClient;}
    /// <summary>
    /// Only checks that settings and a secret are available and makes no network call; any failure
    /// other than cancellation or out-of-memory becomes a not-ready status instead of an exception.
    /// </summary>
    public async Task<InventoryCloudStatus> GetStatusAsync(CancellationToken cancellationToken=default)
    {
        try{
            var settings=await settingsProvider(cancellationToken);if(settings is null)return new(false,"A ligação cloud deve ser fornecida pelo Administrador para esta empresa.");
            Validate(settings);var secret=await secretProvider(settings.ApiKeySecretReference,cancellationToken);
            return string.IsNullOrWhiteSpace(secret)?new(false,"A credencial cloud ainda não foi disponibilizada pelo Administrador."):new(true,"Cloud configurada. Os dados só são publicados quando seleccionar Enviar para cloud.");
        }catch(Exception ex) when(ex is not OutOfMemoryException and not OperationCanceledException){return new(false,"A configuração cloud não é válida para esta empresa. Contacte o Administrador.");}
    }
    public async Task<InventoryCloudExport> ExportAsync(InventoryCloudUpload upload,CancellationToken cancellationToken=default)
    {
        // Runs before any connection so that a malformed upload never reaches the network.
        ValidateUpload(upload);
        try
        {
            // On success Connect hands over ownership of the open connection, and this using
            // disposes it.
            var (settings,cn)=await Connect(upload.CompanyTaxId,cancellationToken);await using var connection=cn;
            var engines=(await cn.QueryAsync<string>(new CommandDefinition("SELECT ENGINE FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME IN('inventarios','inventario_linhas')",cancellationToken:cancellationToken))).ToArray();
            // Both tables must be reported and both must use InnoDB; any other result means a
            // rollback cannot undo partial inserts, so publishing stops here.
            if(engines.Length!=2||engines.Any(e=>!e.Equals("InnoDB",StringComparison.OrdinalIgnoreCase)))throw new InventoryRuleException("A cloud não suporta a publicação atómica deste inventário. Contacte o Administrador.");
            // "zenvitor_inv_" is 13 characters, so with 40 hash characters the name is 53, within
            // MySQL's 64-character lock name limit. The name is keyed on tax id and code, so
            // concurrent publishes of the same count queue behind each other.
            var lockName="zenvitor_inv_"+InventoryPolicy.Sha(new{upload.CompanyTaxId,upload.Code})[..40];
            // GET_LOCK waits up to 10 seconds and returns 1 only when the lock was obtained; a
            // timeout or an error means another publish holds it.
            if(await cn.ExecuteScalarAsync<int>(new CommandDefinition("SELECT GET_LOCK(@name,10)",new{name=lockName},cancellationToken:cancellationToken))!=1)throw new InventoryRuleException("A publicação cloud já está em processamento.");
            try
            {
                await using var tx=await cn.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);
                // LIMIT 2 is enough to detect duplicates, and FOR UPDATE keeps a matching header
                // locked until commit.
                var headers=(await cn.QueryAsync<RemoteHeader>(new CommandDefinition("SELECT id Id,nif TaxId,chave Code FROM inventarios WHERE nif=@tax AND chave=@code LIMIT 2 FOR UPDATE",new{tax=upload.CompanyTaxId,code=upload.Code},tx,cancellationToken:cancellationToken))).AsList();
                if(headers.Count>1)throw new InventoryRuleException("O código cloud é ambíguo; nenhuma contagem existente foi substituída.");
                // An existing header is treated as an earlier publish whose response was lost. It
                // is accepted only if every line matches exactly, and then its remote ids are
                // returned without writing anything.
                if(headers.Count==1){
                    var existing=await ReadRows(cn,tx,headers[0].Id,cancellationToken);if(existing.Count!=upload.Lines.Count)throw new InventoryRuleException("Já existe uma contagem diferente com este código. Não foi substituída.");
                    // Lookup by Group relies on ValidateUpload having made groups unique; article,
                    // barcode, unit and stock must all be equal or nothing is reused.
                    var maps=new List<InventoryCloudLineMapping>();foreach(var line in upload.Lines){var matches=existing.Where(r=>r.Group==line.Group).ToArray();if(matches.Length!=1||matches[0].ArticleCode!=line.ArticleCode||matches[0].Barcode!=line.Barcode||matches[0].Unit!=line.Unit||matches[0].Stock!=line.Stock)throw new InventoryRuleException("Já existe uma contagem diferente com este código. Não foi substituída.");maps.Add(new(line.LocalLineId,matches[0].RemoteLineId));}
                    // Commit ignores cancellation so that a completed decision is not left
                    // half-finished.
                    await tx.CommitAsync(CancellationToken.None);return new(headers[0].Id,maps);
                }
                // The count window ends CountWindowDays-1 days after today, inclusive; with a
                // window of 7 and today the 10th, data_final is the 16th.
                var remote=await cn.ExecuteScalarAsync<long>(new CommandDefinition("INSERT INTO inventarios(nif,chave,data_inicial,data_final,finalizado,fim_app) VALUES(@tax,@code,@start,@end,0,0);SELECT LAST_INSERT_ID();",new{tax=upload.CompanyTaxId,code=upload.Code,start=upload.SnapshotAt.Date,end=DateTime.Today.AddDays(settings.CountWindowDays-1)},tx,cancellationToken:cancellationToken));
                var created=new List<InventoryCloudLineMapping>();
                foreach(var line in upload.Lines){var remoteLineId=await cn.ExecuteScalarAsync<long>(new CommandDefinition("INSERT INTO inventario_linhas(artigo,codigo_barras,descricao,stock,contagem,contado,inventario_id,un,agrupamento) VALUES(@article,@barcode,@description,@stock,0,0,@remote,@unit,@group);SELECT LAST_INSERT_ID();",new{article=line.ArticleCode,barcode=line.Barcode,description=line.Description,stock=line.Stock,remote,unit=line.Unit,group=line.Group},tx,cancellationToken:cancellationToken));created.Add(new(line.LocalLineId,remoteLineId));}
                // Reads the inserted lines back and fails if the row count differs or any row
                // matches no uploaded line on group, article, unit and stock. The transaction is
                // then rolled back on dispose.
                var rows=await ReadRows(cn,tx,remote,cancellationToken);if(rows.Count!=upload.Lines.Count||rows.Any(r=>upload.Lines.All(l=>l.Group!=r.Group||l.ArticleCode!=r.ArticleCode||l.Unit!=r.Unit||l.Stock!=r.Stock)))throw new InventoryRuleException("A cloud não preservou exactamente os identificadores, unidades e stocks enviados. A publicação foi revertida.");
                // Last point where cancellation can still roll back; after this check the commit
                // proceeds regardless of cancellation.
                cancellationToken.ThrowIfCancellationRequested();await tx.CommitAsync(CancellationToken.None);return new(remote,created);
            }
            finally{try{await cn.ExecuteScalarAsync<object?>(new CommandDefinition("SELECT RELEASE_LOCK(@name)",new{name=lockName},cancellationToken:default));}catch(DbException){}}
        }catch(OperationCanceledException){throw;}catch(InventoryRuleException){throw;}catch(Exception ex) when(ex is not OutOfMemoryException){throw new InventoryRuleException("Não foi possível publicar na cloud. Mantenha o mesmo inventário/operação ao repetir; uma resposta perdida será reconciliada sem substituir contagens.");}
    }
    public async Task<InventoryCloudDownload> DownloadAsync(string companyTaxId,string code,CancellationToken cancellationToken=default)
    {
        // The code is rejected before connecting, using the same eight-uppercase-hex format that
        // ValidateUpload requires.
        if(!Regex.IsMatch(code,"^[A-F0-9]{8}$"))throw new InventoryRuleException("Código de contagem inválido.");
        try
        {
            var (_,cn)=await Connect(companyTaxId,cancellationToken);await using var connection=cn;
            // This is a plain read with no transaction or row locks. LIMIT 2 still distinguishes a
            // missing code from an ambiguous one.
            var headers=(await cn.QueryAsync<RemoteHeader>(new CommandDefinition("SELECT id Id,nif TaxId,chave Code FROM inventarios WHERE nif=@tax AND chave=@code LIMIT 2",new{tax=companyTaxId,code},cancellationToken:cancellationToken))).AsList();
            if(headers.Count!=1)throw new InventoryRuleException("A contagem cloud não existe nesta empresa ou o código é ambíguo.");
            var rows=await ReadRows(cn,null,headers[0].Id,cancellationToken);
            return new(headers[0].Id,headers[0].Code,headers[0].TaxId,rows);
        }catch(OperationCanceledException){throw;}catch(InventoryRuleException){throw;}catch(Exception ex) when(ex is not OutOfMemoryException){throw new InventoryRuleException("Não foi possível consultar a contagem cloud. Os dados locais não foram alterados.");}
    }
    /// <summary>
    /// The caller owns and must dispose the returned connection; if opening fails it is disposed
    /// here instead.
    /// </summary>
    private async Task<(InventoryCloudSettings Settings,MySqlConnection Connection)> Connect(string taxId,CancellationToken token)
    {
        var settings=await settingsProvider(token)??throw new InventoryRuleException("Configure a ligação cloud no Administrador.");Validate(settings);
        // Stops settings that belong to one company from being used to reach another company's
        // data.
        if(settings.CompanyTaxId!=taxId)throw new InventoryRuleException("A configuração cloud pertence a outra empresa.");
        // A secret containing CR or LF is rejected so it cannot split the header line it is
        // written into.
        var secret=await secretProvider(settings.ApiKeySecretReference,token)??"";if(string.IsNullOrWhiteSpace(secret)||secret.Contains('\r')||secret.Contains('\n'))throw new InventoryRuleException("Credencial cloud indisponível ou inválida.");
        // The version parameter is omitted entirely when ClientVersion is empty.
        var query="companyID="+Uri.EscapeDataString(settings.CompanyPublicId)+(settings.ClientVersion.Length==0?"":"&version="+Uri.EscapeDataString(settings.ClientVersion));
        using var request=new HttpRequestMessage(HttpMethod.Get,new UriBuilder(new Uri(settings.DiscoveryEndpoint)){Query=query}.Uri);
        request.Headers.TryAddWithoutValidation(settings.ApiKeyHeaderName,settings.ApiKeyPrefix+secret);
        // The linked source adds a 12-second limit covering both the send and the body read, while
        // still honoring the caller's token.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(12));using var response=await(http??DefaultHttp).SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
        // Only an exact 200 is accepted; any other status, including other 2xx codes, is refused.
        if(response.StatusCode!=HttpStatusCode.OK)throw new InventoryRuleException("A descoberta da cloud não autorizou a ligação. Contacte o Administrador.");
        // Rejects early when Content-Length is declared; the loop below still enforces the limit
        // when the header is absent.
        if(response.Content.Headers.ContentLength>131072)throw new InventoryRuleException("Resposta de configuração cloud demasiado grande.");
        // The body is copied in 8192-byte chunks and capped at 131072 bytes. For example, 126976
        // bytes buffered plus an 8192-byte chunk makes 135168, so the read stops with an error.
        await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);using var buffer=new MemoryStream();var chunk=new byte[8192];while(true){var read=await stream.ReadAsync(chunk,timeout.Token);if(read<=0)break;if(buffer.Length+read>131072)throw new InventoryRuleException("Resposta de configuração cloud demasiado grande.");await buffer.WriteAsync(chunk.AsMemory(0,read),timeout.Token);}
        // If INV_DB_HOST is a non-blank string, every key is read with the INV_ prefix; otherwise
        // the plain names are used.
        using var json=JsonDocument.Parse(buffer.ToArray());var root=json.RootElement;var prefix=root.TryGetProperty("INV_DB_HOST",out var invHost)&&invHost.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(invHost.GetString())?"INV_":"";
        // A missing or non-string property yields an empty string, which the checks below reject.
        static string ConfigValue(string name,in DiscoveryConfig state)=>state.root.TryGetProperty(state.prefix+name,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString()!:"";
        // A loopback name is replaced by the configured override, which must itself pass the
        // allowlist.
        var host=ConfigValue("DB_HOST",new(){root=root,prefix=prefix}).Trim();if(host is "localhost" or "127.0.0.1" or "::1")host=settings.DatabaseHostOverride;
        if(string.IsNullOrWhiteSpace(host)||!settings.AllowedDatabaseHosts.Contains(host,StringComparer.OrdinalIgnoreCase)||(IPAddress.TryParse(host,out var ip)&&IPAddress.IsLoopback(ip)))throw new InventoryRuleException("O servidor cloud devolvido não é um host remoto aprovado.");
        var database=ConfigValue("DB_DATABASE",new(){root=root,prefix=prefix});
        var user=ConfigValue("DB_USERNAME",new(){root=root,prefix=prefix});
        var password=ConfigValue("DB_PASSWORD",new(){root=root,prefix=prefix});
        // A password that is only whitespace passes, but an empty one does not; 64 is MySQL's
        // identifier length limit.
        if(string.IsNullOrWhiteSpace(database)||string.IsNullOrWhiteSpace(user)||string.IsNullOrEmpty(password)||database.Length>64)throw new InventoryRuleException("A cloud não forneceu uma ligação válida.");
        // VerifyFull checks both the certificate and the host name against the given CA. Pooling
        // is off so each connection, and its session-level named lock, ends when it is disposed.
        var cn=new MySqlConnection(new MySqlConnectionStringBuilder{Server=host,Port=settings.DatabasePort,Database=database,UserID=user,Password=password,SslMode=MySqlSslMode.VerifyFull,SslCa=settings.SslCa,Pooling=false,TreatTinyAsBoolean=false,ConnectionTimeout=12,DefaultCommandTimeout=30}.ConnectionString);
        try{await cn.OpenAsync(token);return(settings,cn);}catch{await cn.DisposeAsync();throw;}
    }
    private static void Validate(InventoryCloudSettings s)
    {
        // Requires schema version 1 and an HTTPS endpoint on the expected API host with no user
        // info, query or fragment. It also requires a non-empty allowlist, a non-zero port up to
        // 65535, a 1–30 day window, and non-blank ids. The header name must be 1–64 letters,
        // digits or hyphens, must not be one of the listed reserved headers, and its prefix must
        // have no line breaks.
        if(s.SchemaVersion!=1||!Uri.TryCreate(s.DiscoveryEndpoint,UriKind.Absolute,out var u)||u.Scheme!="https"||u.Host!=s.ExpectedApiHost||u.UserInfo.Length>0||u.Query.Length>0||u.Fragment.Length>0||s.AllowedDatabaseHosts.Count==0||s.DatabasePort is 0 or >65535||s.CountWindowDays is <1 or >30||string.IsNullOrWhiteSpace(s.CompanyPublicId)||string.IsNullOrWhiteSpace(s.CompanyTaxId)||string.IsNullOrWhiteSpace(s.ApiKeySecretReference)||!Regex.IsMatch(s.ApiKeyHeaderName,"^[A-Za-z0-9-]{1,64}$")||s.ApiKeyPrefix.Contains('\r')||s.ApiKeyPrefix.Contains('\n')||new[]{"Host","Content-Length","Connection","Cookie","Proxy-Authorization"}.Contains(s.ApiKeyHeaderName,StringComparer.OrdinalIgnoreCase))throw new InventoryRuleException("Configuração cloud inválida. O Administrador deve aprovar o endpoint, a empresa e os hosts remotos.");
    }
    /// <summary>
    /// Requires 1–20000 lines with unique LocalLineId and unique Group values; group uniqueness is
    /// what makes the one-to-one matching in ExportAsync possible.
    /// </summary>
    private static void ValidateUpload(InventoryCloudUpload u){if(u.InventoryId<=0||u.WarehouseId<=0||!Regex.IsMatch(u.Code,"^[A-F0-9]{8}$")||u.SnapshotSha256.Length!=64||u.Lines.Count is 0 or >20000||u.Lines.Select(l=>l.LocalLineId).Distinct().Count()!=u.Lines.Count||u.Lines.Select(l=>l.Group).Distinct().Count()!=u.Lines.Count)throw new InventoryRuleException("Publicação de inventário inválida.");}
    private static async Task<IReadOnlyList<InventoryCloudRow>> ReadRows(MySqlConnection cn,MySqlTransaction? tx,long id,CancellationToken token)
    {
        // Nulls become empty strings and numbers are cast to a fixed decimal so comparisons are
        // exact. LIMIT 20001 fetches one row beyond the cap, enough to detect overflow without an
        // unbounded read.
        var rows=(await cn.QueryAsync<InventoryCloudRow>(new CommandDefinition("SELECT id RemoteLineId,COALESCE(artigo,'') ArticleCode,COALESCE(codigo_barras,'') Barcode,COALESCE(descricao,'') Description,COALESCE(un,'') Unit,CAST(stock AS DECIMAL(30,10)) Stock,CAST(contagem AS DECIMAL(30,10)) Count,contado<>0 Counted,COALESCE(agrupamento,'') `Group` FROM inventario_linhas WHERE inventario_id=@id ORDER BY id LIMIT @maximum",new{id,maximum=20001},tx,cancellationToken:token))).AsList();
        if(rows.Count>20000)throw new InventoryRuleException("A contagem cloud excede o limite de linhas permitido.");return rows;
    }
    private sealed class RemoteHeader{public long Id{get;set;}public string TaxId{get;set;}="";public string Code{get;set;}="";}
    /// <summary>
    /// Bundles the JSON root and the chosen key prefix so the static ConfigValue helper can read
    /// them without capturing locals.
    /// </summary>
    private readonly record struct DiscoveryConfig(JsonElement root,string prefix);
}
