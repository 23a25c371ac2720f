/*
 * Reads one company's fiscal documents from MySQL into a Snapshot for a SAF-T Angola export. Every
 * query runs inside one repeatable-read transaction so all tables show the same point in time;
 * Read loads each query into a DataTable capped at 200 000 rows, and Index and Find key those rows
 * by ID. LoadSnapshot first loads the lookup tables, then the period's documents and lines. It
 * classifies each document through Rules.Classify, skips out-of-scope or unnumbered ones, and
 * builds Document objects with lines, references and payments. It then sorts them and hands the
 * result to Rules.Validate. The S, N, I, B and D helpers convert columns and use fallbacks for
 * absent or null values.
 */
using System.Data;
using System.Globalization;
using MySqlConnector;

namespace Zenvitor.Erp.Administrator.Saft;

internal static class MySqlReader
{
    // ---------- Conversão explícita de valores da base de dados ----------
    internal static string S(DataRow r, string field, string fallback = "")
    {
        // A null row is accepted on purpose: address passes the result of a failed TryGetValue
        // here, so an unknown province gives the fallback instead of an exception.
        if (r == null || !r.Table.Columns.Contains(field) || r.IsNull(field)) return fallback;
        return Convert.ToString(r[field], CultureInfo.InvariantCulture)?.Trim() ?? fallback;
    }
    internal static decimal N(DataRow r, string field, decimal fallback = 0m)
    {
        if (r == null || !r.Table.Columns.Contains(field) || r.IsNull(field)) return fallback;
        // Only absence and DBNull fall back; a value that cannot be converted to decimal still
        // throws.
        return Convert.ToDecimal(r[field], CultureInfo.InvariantCulture);
    }
    static int I(DataRow r, string f) => (int)N(r, f);
    static bool B(DataRow r, string f) => N(r, f) != 0;
    /// <summary>
    /// Without a fallback, a missing or null date is fatal and the message names the column, so
    /// required dates stop the whole load.
    /// </summary>
    static DateTime D(DataRow r, string f, DateTime? fallback = null)
    {
        if (r == null || !r.Table.Columns.Contains(f) || r.IsNull(f))
            return fallback ?? throw new InvalidOperationException("Data obrigatória em falta: " + f);
        return Convert.ToDateTime(r[f], CultureInfo.InvariantCulture);
    }

    static DataTable Read(MySqlConnection c, MySqlTransaction transaction, string sql, params object[] parameters)
    {
        using var q = new MySqlCommand(sql, c, transaction) { CommandTimeout = 120 };
        for (int i = 0; i < parameters.Length; i++) q.Parameters.AddWithValue("@v" + i.ToString(CultureInfo.InvariantCulture), parameters[i]);
        using var r = q.ExecuteReader();
        var table = new DataTable();
        for (int i = 0; i < r.FieldCount; i++) table.Columns.Add(r.GetName(i), r.GetFieldType(i));
        while (r.Read())
        {
            // The check runs before each add, so 200 000 rows are kept and reading a 200 001st row
            // throws instead of returning a truncated table.
            if (table.Rows.Count == 200_000) throw new InvalidOperationException("A leitura ultrapassa 200 000 registos. Escolha um período menor.");
            var values = new object[r.FieldCount]; r.GetValues(values); table.Rows.Add(values);
        }
        return table;
    }

    /// <summary>
    /// ToDictionary throws on a duplicate ID, and a row without an ID column is keyed as 0.
    /// </summary>
    static Dictionary<int, DataRow> Index(DataTable t) => t.Rows.Cast<DataRow>().ToDictionary(r => I(r, "ID"));
    static DataRow Find(Dictionary<int, DataRow> rows, int id, string name) => rows.TryGetValue(id, out var r) ? r : throw new InvalidOperationException(name + " não encontrado: " + id);

    /// <summary>
    /// Returns companies plus the warehouses attached to a company, both read in one transaction so
    /// the two lists agree.
    /// </summary>
    internal static async Task<(DataTable Companies, DataTable Warehouses)> CompaniesAsync(OperatorAdministration session)
    {
        await using var connection = await session.OpenAuthorizedAsync();
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, true);
        var companies = Read(connection, transaction, "SELECT ID,NOME,NIF FROM unidades ORDER BY NOME,ID");
        var warehouses = Read(connection, transaction, "SELECT ID,UNIDADE_ID,NOME FROM sub_unidades WHERE UNIDADE_ID IS NOT NULL ORDER BY NOME,ID");
        return (companies, warehouses);
    }

    /// <summary>
    /// Options are validated before a connection is opened; the synchronous LoadSnapshot runs on
    /// the thread pool while the awaited task keeps the connection and transaction alive until it
    /// finishes.
    /// </summary>
    internal static async Task<Snapshot> LoadAsync(OperatorAdministration session, Options options)
    {
        options.Validate();
        await using var connection = await session.OpenAuthorizedAsync();
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, true);
        return await Task.Run(() => LoadSnapshot(connection, transaction, options));
    }

    static Snapshot LoadSnapshot(MySqlConnection c, MySqlTransaction transaction, Options options)
    {
        // Repeatable-read consistency holds for InnoDB tables, so all 13 listed tables must be
        // InnoDB; any other count aborts the load.
        using (var guard = new MySqlCommand("SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE() AND ENGINE='InnoDB'\n" +
            "AND TABLE_NAME IN ('unidades','sub_unidades','facturas_tipo','utilizador','produtos_tipo','facturas_iva_isencao',\n" +
            "    'provincias','paises','facturas','facturas_itens','produtos','pagamentos_modo','recibos')", c, transaction))
            if (Convert.ToInt32(guard.ExecuteScalar(), CultureInfo.InvariantCulture) != 13)
                throw new InvalidOperationException("As tabelas SAF-T devem estar disponíveis em InnoDB para uma leitura consistente.");
        var company = Find(Index(Read(c, transaction, "SELECT * FROM unidades")), options.UnitId, "Empresa/UNIDADE");
        var warehouses = Index(Read(c, transaction, "SELECT * FROM sub_unidades"));
        var types = Index(Read(c, transaction, "SELECT * FROM facturas_tipo"));
        var users = Index(Read(c, transaction, "SELECT ID,LOGIN_NOME FROM utilizador"));
        var productTypes = Index(Read(c, transaction, "SELECT ID,SAFTProductType,SAFTDeductibleTaxType FROM produtos_tipo"));
        var exemptions = Index(Read(c, transaction, "SELECT * FROM facturas_iva_isencao"));
        var provinces = Index(Read(c, transaction, "SELECT ID,PROVINCIA FROM provincias"));
        var countries = Index(Read(c, transaction, "SELECT ID,CODIGO FROM paises"));
        // The country falls back to "AO" when the country ID matches no row, and the detail
        // prefers M_Morada over MORADA.
        Address address(DataRow r)
        {
            provinces.TryGetValue(I(r, "M_Provincia_ID"), out var p); countries.TryGetValue(I(r, "M_Pais_ID"), out var cty);
            return new Address { Detail = S(r, "M_Morada", S(r, "MORADA")), City = S(p, "PROVINCIA"), Postal = S(r, "M_CP"), Country = S(cty, "CODIGO", "AO") };
        }
        var party = new Party { Id = S(company, "ID"), TaxId = S(company, "NIF"), Name = S(company, "NOME"), Address = address(company) };
        // Because of the "AO" fallback, a company with no usable country still passes this check.
        if (party.Address.Country != "AO") throw new InvalidOperationException("Este exportador é SAF-T Angola. A empresa selecionada não está configurada para AO.");
        var snapshot = new Snapshot { Options = options, Company = party };
        if (options.WarehouseId.HasValue)
        {
            var w = Find(warehouses, options.WarehouseId.Value, "Armazém");
            if (I(w, "UNIDADE_ID") != options.UnitId) throw new InvalidOperationException("O armazém não pertence à unidade selecionada.");
            // TaxEntity is the warehouse's Filial, or its ID when Filial is empty.
            snapshot.TaxEntity = S(w, "Filial", S(w, "ID"));
        }
        // The upper bound is exclusive at the day after End, so documents at any time on the End
        // day are included; @v0 to @v2 match the values in order.
        var filter = "f.DATA>=@v0 AND f.DATA<@v1 AND s.UNIDADE_ID=@v2"; var values = new List<object> { options.Start.Date, options.End.Date.AddDays(1), options.UnitId };
        if (options.WarehouseId.HasValue) { filter += " AND f.SUB_UNIDADE_ID=@v3"; values.Add(options.WarehouseId.Value); }
        var docs = Read(c, transaction, "SELECT f.* FROM facturas f INNER JOIN sub_unidades s ON f.SUB_UNIDADE_ID=s.ID WHERE " + filter + " ORDER BY f.DATA,f.ID", values.ToArray());
        var docsById = Index(docs);
        // Referenced documents outside the period are fetched one by one and cached in docsById,
        // so repeated references cost one query.
        DataRow refRow(int id)
        {
            if (docsById.TryGetValue(id, out var r)) return r;
            var extra = Read(c, transaction, "SELECT * FROM facturas WHERE ID=@v0", id);
            if (extra.Rows.Count != 1) throw new InvalidOperationException("Documento de origem/liquidado não encontrado: " + id);
            docsById.Add(id, r = extra.Rows[0]); return r;
        }
        string number(DataRow r)
        {
            var t = Find(types, I(r, "TIPO_ID"), "Tipo de documento");
            return Rules.Number(S(t, "SAFTInvoiceType"), S(t, "TIPO"), I(r, "SUB_UNIDADE_ID"), D(r, "DATA"), S(r, "NUMERO"));
        }
        // Rejects any origin or settled document whose warehouse belongs to another unit, so the
        // XML never mixes companies.
        Reference reference(int id)
        {
            var r = refRow(id);
            if (I(Find(warehouses, I(r, "SUB_UNIDADE_ID"), "Armazém da origem"), "UNIDADE_ID") != options.UnitId)
                throw new InvalidOperationException("Referência a documento de outra empresa/unidade: " + id);
            return new Reference { Number = number(r), Date = D(r, "DATA") };
        }
        // Lines reuse the document filter and values, so only lines of in-period documents are
        // loaded; a document with no lines gets an empty group.
        var lines = Read(c, transaction, "SELECT l.* FROM facturas_itens l INNER JOIN facturas f ON l.FACTURA_ID=f.ID INNER JOIN sub_unidades s ON f.SUB_UNIDADE_ID=s.ID WHERE " + filter + " ORDER BY l.FACTURA_ID,l.ID", values.ToArray()).Rows.Cast<DataRow>().ToLookup(r => I(r, "FACTURA_ID"));
        // A lookup is used instead of a dictionary so that duplicate codes survive and are
        // rejected per line.
        var products = Read(c, transaction, "SELECT CODIGO,NOME,TIPO_ID FROM produtos").Rows.Cast<DataRow>().ToLookup(r => S(r, "CODIGO"), StringComparer.OrdinalIgnoreCase);
        var methods = Index(Read(c, transaction, "SELECT ID,Rubrica FROM pagamentos_modo"));
        int excluded = 0, noNumber = 0;
        foreach (var d in docs.Rows.Cast<DataRow>())
        {
            var type = Find(types, I(d, "TIPO_ID"), "Tipo de documento");
            var section = Rules.Classify(S(type, "SAFTSourceDocuments"), S(type, "SAFTInvoiceType"));
            // Purchase invoices are kept only in mode "Q"; in any other mode they are counted as
            // excluded.
            if (section == Section.Excluded || (section == Section.PurchaseInvoices && options.Mode != "Q")) { excluded++; continue; }
            // The number must parse as a positive long; this runs before the SourceBilling check,
            // so unnumbered documents are counted, not errors.
            if (!long.TryParse(S(d, "NUMERO"), out var n) || n <= 0) { noNumber++; continue; }
            if (string.IsNullOrEmpty(S(type, "SAFTSourceBilling"))) throw new InvalidOperationException("Documento " + I(d, "ID") + ": SourceBilling não configurado.");
            var exported = N(d, "IDRegistoExportacao") != 0;
            // "Exportados" keeps only exported documents and "Não exportados" only unexported
            // ones; any other value keeps both, and these skips are not counted in the notices.
            if ((options.Exported == "Exportados" && !exported) || (options.Exported == "Não exportados" && exported)) continue;
            var warehouse = Find(warehouses, I(d, "SUB_UNIDADE_ID"), "Armazém");
            var warehouseNif = S(warehouse, "NIF");
            // A blank warehouse NIF is allowed; only a different non-empty NIF aborts.
            if (warehouseNif.Length > 0 && warehouseNif != party.TaxId) throw new InvalidOperationException("Documento " + I(d, "ID") + ": NIF do armazém diferente da empresa; não é permitido misturar contribuintes no XML.");
            // A document counts as a final consumer when its NIF is empty or its client ID is 0.
            var cust = S(d, "C_NIF"); bool consumer = string.IsNullOrEmpty(cust) || I(d, "CLIENTE_ID") == 0;
            if (section == Section.PurchaseInvoices && consumer) throw new InvalidOperationException("Compra " + I(d, "ID") + ": fornecedor/NIF não configurado.");
            var otherParty = new Party { Id = consumer ? "999999999" : cust, TaxId = consumer ? "999999999" : cust, Name = consumer ? "Consumidor Final" : S(d, "C_Nome"), Address = address(d) };
            var moeda = S(d, "MOEDA_CODIGO", "AOA").ToUpperInvariant();
            if (moeda == "AKZ" || string.IsNullOrEmpty(moeda)) moeda = "AOA"; // AKZ é designação antiga de AOA
            if (moeda != "AOA") throw new InvalidOperationException("Documento " + I(d, "ID") + ": moeda " + moeda + ". É necessária comparação com o SAF-T aceite para confirmar a base dos montantes/câmbio antes de ativar este caso.");
            var doc = new Document
            {
                Id = I(d, "ID"), Section = section, Number = number(d), ExternalNumber = S(d, "DocExterno"), Type = S(type, "SAFTInvoiceType"),
                Date = D(d, "DATA"), EntryDate = D(d, "HORA"), StatusDate = D(d, "UltimaUtilizacao", D(d, "DATA")), MovementStart = D(d, "DATAInicio", D(d, "DATA")),
                Hash = S(d, "HASH"), Operator = S(Find(users, I(d, "UTILIZADOR_ID"), "Utilizador emissor"), "LOGIN_NOME"), Source = S(type, "SAFTSourceBilling"),
                Cancelled = B(d, "Anulada"), Gross = Math.Abs(N(d, "TOTAL")), Vat = Math.Abs(N(d, "total_IVA")), Currency = moeda, WithholdingIncome = Math.Abs(N(d, "ValorSujeitoRetencao")), WithholdingIva = Math.Abs(N(d, "IVA_cat_valor")),
                DeductiblePercentage = N(d, "IVA_cat_perc"), Party = otherParty, ShipFrom = address(warehouse)
            };
            // Net is derived rather than read: a Gross of 1140 with Vat 140 gives Net 1000.
            doc.Net = doc.Gross - doc.Vat;
            // A document naming itself as origin is treated as having no origin.
            if (I(d, "DocOrigem") != 0 && I(d, "DocOrigem") != doc.Id) doc.Origin = reference(I(d, "DocOrigem"));
            foreach (var r in lines[doc.Id])
            {
                if (B(r, "linhaRemovida") || (section == Section.SalesInvoices && !B(r, "ImprimirEmDoc"))) continue;
                // Sales quantities are multiplied by the box size, defaulting to 1: 2 boxes of 12
                // give 24.
                var q = N(r, "QUANT") * (section == Section.SalesInvoices ? N(r, "QuantCaixa", 1) : 1);
                // Skipping zero quantities also keeps the division by q further down from ever
                // seeing zero.
                if (q == 0) { if (N(r, "TOTAL_ITEM") != 0) throw new InvalidOperationException("Documento " + doc.Id + ": linha com valor e quantidade zero."); continue; }
                // An unknown code yields an empty group and a duplicated one yields several; both
                // abort.
                var code = S(r, "P_CODIGO"); var px = products[code].ToArray(); if (px.Length != 1) throw new InvalidOperationException("Artigo inexistente ou duplicado: " + code + " no documento " + doc.Id);
                var pt = Find(productTypes, I(px[0], "TIPO_ID"), "Tipo do artigo " + code);
                var ex = Find(exemptions, I(r, "IVA_ID"), "Imposto da linha " + code);
                // Discounts are spread over the quantity: PUN 10, discounts 6 and q 3 give a unit
                // price of 8.
                var disc = N(r, "TOTAL_ITEM_DESCONTO") + N(r, "DescontoFinanceiroLinha"); var unit = N(r, "PUN") - disc / q;
                // Sales amounts are recomputed from unit price and quantity through Rules.Down;
                // other sections take the stored line total.
                var amount = section == Section.SalesInvoices ? Rules.Down(unit * q) : N(r, "TOTAL_ITEM");
                if (amount < 0 || q < 0) throw new InvalidOperationException("Documento " + doc.Id + ": linha negativa/ajuste requer conferência específica; não será omitida nem convertida silenciosamente.");
                doc.Lines.Add(new Line { Code = code, Description = S(r, "DESCRICAO", S(px[0], "NOME")), Unit = S(r, "UN", "UN"), ProductType = S(pt, "SAFTProductType"), DeductibleType = S(pt, "SAFTDeductibleTaxType"),
                    Quantity = q, UnitPrice = unit, Amount = amount, TaxAmount = N(r, "IVA_Valor"), Discount = disc, Serial = S(r, "ArtigoSN"),
                    Tax = new Tax { Code = S(ex, "Texto"), Reason = S(ex, "Motivo"), Exemption = S(ex, "Codigo"), Rate = N(ex, "Taxa") } });
            }
            if (section == Section.Payments)
            {
                // Receipt rows are read per document, one query for each Payments document.
                foreach (DataRow m in Read(c, transaction, "SELECT * FROM recibos WHERE ReciboID=@v0 ORDER BY ID", doc.Id).Rows)
                {
                    if (B(m, "ANULADO")) continue;
                    // The amount is converted with TAXA_CONVERSAO, defaulting to 1, and zero
                    // amounts add nothing.
                    var amount = N(m, "VALOR") * N(m, "TAXA_CONVERSAO", 1); if (amount == 0) continue;
                    // Rows pointing at the receipt itself are ignored; a negative amount is stored
                    // as an absolute value with Debit set, while the method keeps the signed
                    // amount.
                    var refId = I(m, "FACTURA_ID"); if (refId != doc.Id) { var rr = reference(refId); rr.Amount = Math.Abs(amount); rr.Debit = amount < 0; doc.Payments.Add(rr);
                        var mm = Find(methods, I(m, "PAGAMENTO_ID"), "Meio de pagamento"); doc.Methods.Add(new Method { Code = S(mm, "Rubrica"), Amount = amount, Date = D(m, "DATA") }); }
                }
                // Payments documents carry only settlements and methods, so any item lines read
                // above are dropped.
                doc.Lines.Clear();
            }
            snapshot.Documents.Add(doc);
        }
        snapshot.Notices.Add(excluded + " documentos fora do âmbito (FE/internos/RH/compras em modo F).");
        snapshot.Notices.Add(noNumber + " documentos sem numeração fiscal, não incluídos.");
        snapshot.Notices.Add("Leitura consistente da base MySQL. O estado de exportação original é preservado.");
        // Documents are grouped by the numeric Section value, then by number in ordinal order,
        // with the ID as a final tie-break.
        snapshot.Documents = snapshot.Documents.OrderBy(d => d.Section).ThenBy(d => d.Number, StringComparer.Ordinal).ThenBy(d => d.Id).ToList();
        Rules.Validate(snapshot);
        return snapshot;
    }
}
