/*
 * Seeds a MySQL test database with a company's legacy sales documents, then drives the document,
 * return, delivery and billing services against it as a signed-in operator. DocumentsDatabase is
 * an xUnit class fixture: InitializeAsync runs once, writes catalogue rows and four documents over
 * a root connection, then grants permissions through the Administrator's own API. All tests in
 * DocumentsTests share that one database, so drafts, reservations and deliveries written by one
 * test stay visible to the others. Assertions on totals narrow them by client, key or draft id.
 * Each test calls SignInAsync to get services bound to one operator's profile.
 */
using Dapper;
using Zenvitor.Erp.Administrator;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;

namespace Zenvitor.Tests;

/// <summary>
/// A company with legacy documents: FT 1 (3 × A001 at 100, IVA 14 %), FT 2 voided, PP 3 (2 × B002 at
/// 250) that transforms into FT, FT 5 for a second client, and NC 3 as the credit note of FT. Type 4
/// shares the code FT, so the Administrator scopes its keys with DOCID. The administrator's profile
/// gets every document permission; BALCAO's profile gets none.
/// </summary>
public sealed class DocumentsDatabase : IAsyncLifetime
{
    /// <summary>
    /// The single database instance through which every test reaches connections and sign-in; it is
    /// dropped in DisposeAsync.
    /// </summary>
    public TestDatabase Db { get; } = new();
    /// <summary>
    /// Three days back, so the seeded documents fall inside the From = Issued, To = today range of
    /// the billing test. It also picks the indicator month, which near the start of a month is the
    /// previous one.
    /// </summary>
    public DateTime Issued { get; } = DateTime.Today.AddDays(-3);

    public async Task InitializeAsync()
    {
        // Provisions the database before any seeding; the UPDATEs below expect unidades and
        // sub_unidades rows with ID 1 to exist already.
        await Db.InitializeAsync();
        // The block closes the root connection before the Administrator signs in below.
        await using (var cn = await Db.OpenRootAsync())
        {
            // Numerators are keyed by the current year, so a numbering series exists for anything
            // saved today.
            var today = DateTime.Today;
            // IVA row 1 at 14 % is what the services report as tax id "iva:1". Type 1 names type 3
            // as its credit-note type, and type 2 names type 1 as its transformation target; the
            // return and transformation tests rely on both links.
            await cn.ExecuteAsync("""
                UPDATE unidades SET M_Morada='Rua do Comércio 1',M_Telefone='222000111',M_Email='geral@empresa.ao' WHERE ID=1;
                UPDATE sub_unidades SET OrigemStock=1 WHERE ID=1;
                INSERT INTO facturas_iva_isencao (ID,Codigo,Taxa,Motivo) VALUES (1,'NOR',14,'IVA 14 %');
                INSERT INTO produtos_tipo (ID,TIPO,IVA_ID) VALUES (1,'Mercadoria',1);
                INSERT INTO medidas (ID,CODIGO,DESCRICAO) VALUES (1,'UN','Unidade');
                INSERT INTO produtos (ID,CODIGO,DESIGNACAO,TIPO_ID,MEDIDA_ID) VALUES (1,'A001','Cadeira',1,1),(2,'B002','Mesa de madeira',1,1);
                INSERT INTO produtos_stocks (PRODUTO_ID,SUB_UNIDADE_ID,LOTE,STOCK) VALUES (1,1,'',10),(2,1,'',5);
                INSERT INTO produtos_precos (PRODUTO_ID,SUB_UNIDADE_ID,PVP_UNBase) VALUES (1,1,100),(2,1,250),(1,2,120);
                INSERT INTO clientes (ID,CODIGO,NOME,NIF,M_Morada,Moeda,ClienteAnulado) VALUES (1,'C001','Cliente Um','5000000001','Rua A','AOA',0),(2,'C002','Cliente Dois','5000000002','Rua B','AOA',0);
                INSERT INTO facturas_tipo (ID,TIPO,DESCRICAO,SAFTInvoiceType,SAFTSourceDocuments,ModuloVendas,NivelAutorizacao,FINANCEIRO_TIPO_ID,Devolucao,idTipoDocNC,EntidadeFacturacao,TrasnformacaoTipoDocDestino) VALUES
                  (1,'FT','Factura','FT','SalesInvoices',1,1,1,0,3,1,NULL),(2,'PP','Proforma','PP','WorkingDocuments',1,1,0,0,NULL,NULL,1),
                  (3,'NC','Nota de crédito','NC','SalesInvoices',1,1,1,1,NULL,NULL,NULL),(4,'FT','Factura série B','FT','SalesInvoices',1,1,1,0,NULL,NULL,NULL);
                INSERT INTO facturas_numerador (ID,TIPODOC,ANO,ARMAZEMID,POR_ARMAZEM) VALUES (1,1,@year,0,0),(2,2,@year,0,0),(3,3,@year,0,0),(4,4,@year,0,0);
                """, new { year = today.Year });
            (int Id, int Type, int Number, int Client, string Name, int Voided, int Line, string Article, decimal Quantity, decimal Price)[] documents = [(1, 1, 1, 1, "Cliente Um", 0, 11, "A001", 3m, 100m),
                (2, 1, 2, 1, "Cliente Um", 1, 21, "A001", 1m, 100m), (3, 2, 1, 1, "Cliente Um", 0, 31, "B002", 2m, 250m), (5, 1, 3, 2, "Cliente Dois", 0, 51, "B002", 2m, 250m)];
            // Each tuple becomes one header and one line; Line is that line's ID, which the return
            // test addresses as 11.
            foreach (var d in documents)
            {
                // Worked: FT 1 is 3 × 100 = 300 net, 42 tax, 342 total. PP 3 and FT 5 are 500 net,
                // 70 tax, 570 total. The voided FT 2 is 114.
                decimal net = d.Quantity * d.Price, tax = net * 0.14m;
                // TOTAL holds the amount with tax, while TOTAL_ITEM holds the net line amount,
                // which the document-open test reads back as 300.
                await cn.ExecuteAsync("""
                    INSERT INTO facturas (ID,TIPO_ID,NUMERO,DATA,SUB_UNIDADE_ID,CLIENTE_ID,C_Nome,C_NIF,MOEDA_CODIGO,CAMBIO,TOTAL,total_IVA,TOTAL_PAGO,TOTAL_DESCONTOS,TOTAL_DESCONTOSArtigos,ANULADA,IDOriginal)
                      VALUES (@Id,@Type,@Number,@date,1,@Client,@Name,'500000000','AOA',1,@total,@tax,0,0,0,@Voided,1);
                    INSERT INTO facturas_itens (ID,FACTURA_ID,LinhaNr,P_CODIGO,DESCRICAO,UN,QUANT,QuantCaixa,QuantidadeEntrega,PUN,DESCONTO,IVA,IVA_ID,IVA_Valor,ValorIPC,TOTAL_ITEM,TOTAL_ITEM_DESCONTO,ArmazemID,MovStock,DocAnulado,linhaRemovida)
                      VALUES (@Line,@Id,1,@Article,@Article,'UN',@Quantity,1,0,@Price,0,14,1,@tax,0,@net,0,1,1,0,0);
                    """, new { d.Id, d.Type, d.Number, date = Issued, d.Client, d.Name, d.Voided, d.Line, d.Article, d.Quantity, d.Price, net, tax, total = net + tax });
            }
        }
        // Permissions as the Administrator grants them: every document key to profile 1, a profile
        // without them for BALCAO.
        var admin = await OperatorAdministration.SignInAsync(Db.Target, TestDatabase.AdminLogin, TestDatabase.AdminPin);
        // Profile 1 is the administrator's; its assigned and available keys together give every
        // key the Administrator lists, DOCID-scoped ones included.
        var permissions = await admin.ReadPermissionsAsync(1);
        // The key set ignores case, so keys differing only in case collapse into one.
        await admin.SaveProfileAsync(permissions, permissions.Profile.Name, permissions.Profile.Description,
            permissions.Assigned.Concat(permissions.Available).Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));
        // A null profile id reads a blank permission set. Saving it with no keys creates the
        // profile "Consulta" without any document permission.
        var empty = await admin.ReadPermissionsAsync(null);
        await admin.SaveProfileAsync(empty, "Consulta", "", new HashSet<string>());
        // The new profile's Id is looked up by name, since the result of SaveProfileAsync is not
        // kept.
        var profile = (await admin.ProfilesAsync()).Single(p => p.Name == "Consulta").Id;
        // Creates the BALCAO operator on that empty profile with PIN 4321, which the last test
        // signs in with.
        await admin.SaveUserAsync(null, new UserRow(0, "Balcão", "BALCAO", "", "", profile, 3, 2, 0, 1, false, false, 0), "4321", null, []);
    }

    /// <summary>
    /// Drops the database once the last test of DocumentsTests has run.
    /// </summary>
    public Task DisposeAsync() => Db.DisposeAsync();
}

/// <summary>
/// xUnit hands the same DocumentsDatabase instance to every test of this class.
/// </summary>
public sealed class DocumentsTests(DocumentsDatabase data) : IClassFixture<DocumentsDatabase>
{
    private sealed record Services(MySqlDocumentOperationsService Documents, MySqlDocumentReturnService Returns,
        MySqlDocumentDeliveryService Deliveries, MySqlBillingSummaryReader Billing);

    /// <summary>The services as OperatorConnectionFactory.CreateAsync builds them, for a signed-in operator.</summary>
    private async Task<Services> SignInAsync(string login = TestDatabase.AdminLogin, string pin = TestDatabase.AdminPin)
    {
        // Each call signs in anew, so the login and PIN chosen decide which profile the services
        // below check against.
        var identity = await data.Db.SignInAsync(login, pin);
        // Each service receives identity.GetProfileAsync as a delegate, not a profile value. The
        // return service also gets this documents instance.
        var documents = new MySqlDocumentOperationsService(data.Db.Connections, true, identity.GetProfileAsync);
        return new(documents, new MySqlDocumentReturnService(data.Db.Connections, documents, true, identity.GetProfileAsync),
            new MySqlDocumentDeliveryService(data.Db.Connections, true, identity.GetProfileAsync), new MySqlBillingSummaryReader(data.Db.Connections, identity.GetProfileAsync));
    }

    /// <summary>
    /// Worked: 2 × 100 = 200, less 10 % gives 180 net; IVA 14 % adds 25.20, for 205.20. "iva:1"
    /// matches the seeded IVA row 1.
    /// </summary>
    private static DocumentDraft Draft(int client = 1) => new()
    {
        Header = new DocumentHeader { DocumentTypeId = 1, TypeCode = "FT", Date = DateTime.Today, EntityId = client, WarehouseId = 1, PriceListId = 1, CurrencyCode = "AOA" },
        Lines = [new DocumentLine { ArticleId = 1, Code = "A001", Description = "Cadeira", Quantity = 2, UnitPrice = 100, DiscountPercent = 10, TaxDefinitionId = "iva:1", PreviewTaxRate = 14, WarehouseId = 1 }]
    };

    [Fact]
    public async Task Catalogue_filters_pages_and_sums_by_series_over_the_visible_types()
    {
        var s = await SignInAsync();
        // With page size 1, FT 1 and FT 5 count towards a total of 2, while only one item comes
        // back. The voided FT 2 and all drafts are left out.
        var filter = new DocumentSearchFilter { DocumentTypeId = 1, IncludeDrafts = false, IncludeVoided = false, Page = 0, PageSize = 1 };
        var page = await s.Documents.SearchDocumentsAsync(filter);
        // "Dois" matches only the client name of FT 5.
        var found = await s.Documents.SearchDocumentsAsync(filter with { Search = "Dois", PageSize = 10 });
        // With voided documents included, FT 2 counts as one voided document, but its 114 is not
        // in the 912 total.
        var summary = await s.Documents.GetCatalogSummaryAsync(filter with { IncludeVoided = true });

        Assert.Equal((2L, 1), (page.Total, page.Items.Count));
        Assert.Equal(DocumentKey.Legacy(5), Assert.Single(found.Items).Key);
        var ft = Assert.Single(summary.Rows);
        Assert.Equal(("FT", 3L, 1L, 342m + 570m), (ft.TypeCode, ft.Documents, ft.Voided, ft.Total));
        // The second FT type is granted by a key scoped DOCID=4.
        Assert.Contains((await s.Documents.GetCatalogsAsync()).Types, t => t.Id == 4 && t.CanView);
    }

    [Fact]
    public async Task The_editor_catalogues_of_a_provisioned_platform_offer_its_warehouse()
    {
        var s = await SignInAsync();
        // This warehouse comes from provisioning, not from the rows seeded above.
        var warehouse = Assert.Single((await s.Documents.GetCatalogsAsync()).Warehouses);
        Assert.Equal((1, "Armazém Central"), (warehouse.Id, warehouse.Name));
    }

    [Fact]
    public async Task Opening_a_legacy_document_reads_its_lines_status_and_stays_read_only()
    {
        var s = await SignInAsync();
        var document = await s.Documents.GetDocumentAsync(DocumentKey.Legacy(1));

        Assert.NotNull(document);
        Assert.True(document.IsReadOnly);
        // The number is the legacy NUMERO as text. A legacy document is reported as synchronized.
        Assert.Equal(("FT", "1", "Cliente Um", DocumentAgtState.Synchronized), (document.Header.TypeCode, document.Header.Number, document.Header.EntityName, document.SynchronizationState));
        var line = Assert.Single(document.Lines);
        Assert.Equal((11, 1, "iva:1", 300m), (line.LegacyLineId, line.ArticleId, line.TaxDefinitionId, line.StoredLineTotal));
        // Two reads give the same snapshot hash. Later calls pass it back as the expected snapshot
        // to detect a change in between.
        Assert.Equal(document.SnapshotSha256, (await s.Documents.GetDocumentAsync(DocumentKey.Legacy(1)))!.SnapshotSha256);
    }

    [Fact]
    public async Task New_document_defaults_come_from_the_type_company_and_warehouse()
    {
        // Entity 1 matches EntidadeFacturacao 1 of type 1. The origin address is the M_Morada
        // seeded on unidades 1.
        var defaults = await (await SignInAsync()).Documents.GetNewDocumentDefaultsAsync(1);

        Assert.Equal((1, 1, "AOA", 1, "Cliente Um"), (defaults.Header.WarehouseId, defaults.Header.PriceListId, defaults.Header.CurrencyCode, defaults.Header.EntityId, defaults.Header.EntityName));
        Assert.Contains("Rua do Comércio 1", defaults.Header.OriginAddress);
    }

    [Fact]
    public async Task Article_search_finds_by_code_and_by_text_with_list_price_and_tax()
    {
        var s = await SignInAsync();
        var byCode = Assert.Single(await s.Documents.SearchArticlesAsync("A001", 1));
        // 285 is the net price 250 with 14 % IVA: 250 × 1.14.
        var byText = Assert.Single(await s.Documents.SearchArticlesAsync("madeira", 1, 1, null, true));
        // 120 is the price of the seeded row (1,2,120), not the 100 of row (1,1,100). The result
        // still names warehouse 1.
        var fromList = Assert.Single(await s.Documents.SearchArticlesAsync("A001", 1, 1, 2, false));

        Assert.Equal(("Cadeira", 100m, "iva:1", 14m, "UN"), (byCode.Name, byCode.Price, byCode.TaxDefinitionId, byCode.TaxRate, byCode.Unit));
        Assert.Equal(("B002", 250m, 285m), (byText.Code, byText.NetPrice, byText.Price));
        Assert.Equal((120m, 1), (fromList.Price, fromList.WarehouseId));
    }

    [Fact]
    public async Task A_saved_draft_carries_its_totals_refuses_a_stale_version_and_duplicates()
    {
        var s = await SignInAsync();
        // A null version saves a new draft.
        var saved = await s.Documents.SaveDraftAsync(Draft(), null);
        Assert.Equal(DocumentSaveStatus.Saved, saved.Status);
        var draft = await s.Documents.GetDocumentAsync(DocumentKey.Draft(saved.DraftId!.Value));
        // Saving with the current RowVersion succeeds and raises it by one.
        var again = await s.Documents.SaveDraftAsync(draft!.ToDraft(), draft.RowVersion);
        // Reuses the now outdated RowVersion, so the save reports Conflict and does not overwrite.
        var stale = await s.Documents.SaveDraftAsync(draft.ToDraft(), draft.RowVersion);
        // Duplicating needs the draft's current version and snapshot. The copy gets a new draft id
        // and the same 205.20 total.
        var copy = await s.Documents.DuplicateAsync(draft.Key, again.RowVersion, again.Document!.SnapshotSha256, Guid.NewGuid());

        // 2 × 100 less 10 % is 180; IVA 14 % adds 25.20.
        Assert.Equal((180m, 25.2m, 205.2m), (draft.Preview.Net, draft.Preview.Tax, draft.Preview.Total));
        // A draft's number is RASC- followed by its draft id.
        Assert.Equal(("RASC-" + saved.DraftId, "Cliente Um"), (draft.Header.Number, draft.Header.EntityName));
        Assert.Equal((DocumentSaveStatus.Saved, draft.RowVersion + 1), (again.Status, again.RowVersion));
        Assert.Equal(DocumentSaveStatus.Conflict, stale.Status);
        Assert.Equal(DocumentSaveStatus.Saved, copy.Status);
        Assert.NotEqual(saved.DraftId, copy.DraftId);
        Assert.Equal(205.2m, copy.Document!.Preview.Total);
    }

    [Fact]
    public async Task A_proforma_transforms_into_an_invoice_draft_that_keeps_it_as_origin()
    {
        var s = await SignInAsync();
        var source = (await s.Documents.GetDocumentAsync(DocumentKey.Legacy(3)))!;
        // Only type 1 is offered, from PP's TrasnformacaoTipoDocDestino.
        var targets = await s.Documents.GetTransformationTargetsAsync([source.Key]);
        var request = new DocumentTransformationRequest { TargetTypeId = 1, Sources = [new(source.Key, null, source.SnapshotSha256, [])] };
        var result = await s.Documents.TransformAsync(request);
        // Sending the identical request again returns the same draft ids instead of making a
        // second draft.
        var repeated = await s.Documents.TransformAsync(request);

        Assert.Equal(1, Assert.Single(targets).Id);
        Assert.Equal(DocumentSaveStatus.Saved, result.Status);
        Assert.Equal(result.DraftIds, repeated.DraftIds);
        var draft = (await s.Documents.GetDocumentAsync(DocumentKey.Draft(Assert.Single(result.DraftIds))))!;
        // 2 units at 250 plus 14 % is 570, carried over from PP 3.
        Assert.Equal(("FT", 2m, 570m), (draft.Header.TypeCode, Assert.Single(draft.Lines).Quantity, draft.Preview.Total));
        Assert.True(Assert.Single(draft.Origins) is { IsAutomatic: true } origin && origin.Key == source.Key);

        // A proforma still in draft is the origin of the invoice made from it.
        var saved = await s.Documents.SaveDraftAsync(Draft() with { Header = Draft().Header with { DocumentTypeId = 2, TypeCode = "PP" } }, null);
        var proforma = (await s.Documents.GetDocumentAsync(DocumentKey.Draft(saved.DraftId!.Value)))!;
        var fromDraft = await s.Documents.TransformAsync(new DocumentTransformationRequest { TargetTypeId = 1, Sources = [new(proforma.Key, proforma.RowVersion, proforma.SnapshotSha256, [])] });
        Assert.True(fromDraft.Status == DocumentSaveStatus.Saved, fromDraft.Message);
        var invoice = (await s.Documents.GetDocumentAsync(DocumentKey.Draft(Assert.Single(fromDraft.DraftIds))))!;
        Assert.Equal(proforma.Key, Assert.Single(invoice.Origins).Key);
    }

    [Fact]
    public async Task A_return_reserves_quantity_becomes_a_credit_note_draft_and_a_cancel_frees_it()
    {
        var s = await SignInAsync();
        var before = (await s.Returns.GetAvailabilityAsync(DocumentKey.Legacy(1)))!;
        DocumentReturnPrepareCommand Command(decimal quantity) => new() { Source = before.Source.Key, ExpectedSnapshotSha256 = before.Source.SnapshotSha256, TargetTypeId = 3, CreditReason = "Avaria", Lines = [new(11, quantity)] };
        // TargetTypeId 3 is the NC type that type 1 names as its credit-note type.
        var prepared = await s.Returns.PrepareAsync(Command(1));
        // The draft from the first proposal takes 1 unit, and the second proposal reserves the
        // other 2, leaving 0 available.
        var draft = await s.Returns.CreateDraftAsync(prepared.ProposalId!.Value, prepared.RowVersion!.Value, Guid.NewGuid());
        var second = await s.Returns.PrepareAsync(Command(2));
        var reserved = (await s.Returns.GetAvailabilityAsync(DocumentKey.Legacy(1)))!;
        // Cancelling the second proposal frees its 2 units. The credit-note draft keeps its 1, so
        // 2 are available afterwards.
        var cancelled = await s.Returns.CancelAsync(second.ProposalId!.Value, second.RowVersion!.Value, "Engano", Guid.NewGuid());
        var after = (await s.Returns.GetAvailabilityAsync(DocumentKey.Legacy(1)))!;

        Assert.True(before.CanPrepare, string.Join(" ", before.Warnings));
        Assert.Equal((3m, 3m), (before.Lines[0].OriginalQuantity, before.Lines[0].AvailableQuantity));
        Assert.Equal(DocumentSaveStatus.Saved, draft.Status);
        var credit = (await s.Documents.GetDocumentAsync(DocumentKey.Draft(draft.DraftId!.Value)))!;
        // 1 × 100 plus 14 % is 114.
        Assert.Equal(("NC", 1m, 114m), (credit.Header.TypeCode, Assert.Single(credit.Lines).Quantity, credit.Preview.Total));
        Assert.Equal(DocumentReturnState.DraftCreated, (await s.Returns.GetProposalAsync(prepared.ProposalId.Value))!.State);
        Assert.Equal(0m, reserved.Lines[0].AvailableQuantity);
        Assert.Equal((DocumentSaveStatus.Saved, 2m), (cancelled.Status, after.Lines[0].AvailableQuantity));
    }

    [Fact]
    public async Task A_partial_delivery_lowers_the_line_balance_until_it_is_reversed()
    {
        var s = await SignInAsync();
        // FT 5 has one line of 2 units of B002.
        var summary = (await s.Deliveries.GetSummaryAsync(DocumentKey.Legacy(5)))!;
        var line = Assert.Single(summary.Lines);
        // Delivering 1.5 of the 2 units leaves 0.5. Recipient 2 is FT 5's client.
        var recorded = await s.Deliveries.RecordDeliveryAsync(new DocumentDeliveryCommand
        {
            Document = summary.Document, OriginalVersion = summary.RowVersion, SourceSnapshotSha256 = summary.SourceSnapshotSha256, OccurredAt = DateTime.Now,
            WarehouseId = 1, RecipientRole = DeliveryRecipientRole.BillingEntity, RecipientEntityId = 2, ReceivedBy = "Ana", Lines = [new(line.LineKey, 1.5m)]
        });
        var delivered = (await s.Deliveries.GetSummaryAsync(summary.Document))!;
        // The reversal passes the version and snapshot read after the delivery, not those read
        // before it.
        var reversed = await s.Deliveries.ReverseDeliveryAsync(new(summary.Document, recorded.DeliveryId!.Value, delivered.RowVersion, delivered.SourceSnapshotSha256, "Devolvido ao armazém", Guid.NewGuid()));
        var after = (await s.Deliveries.GetSummaryAsync(summary.Document))!;

        Assert.True(line.CanRecord, string.Join(" ", summary.Warnings));
        Assert.Equal(DocumentDeliveryStatus.Saved, recorded.Status);
        Assert.Equal((1.5m, 0.5m), (delivered.Lines[0].OwnDeliveredQuantity, delivered.Lines[0].RemainingQuantity));
        // After the reversal the line is back to its full 2 units.
        Assert.Equal((DocumentDeliveryStatus.Saved, 2m), (reversed.Status, after.Lines[0].RemainingQuantity));
    }

    [Fact]
    public async Task Billing_summary_keeps_recorded_documents_and_drafts_apart_and_indicators_count_sales()
    {
        var s = await SignInAsync();
        // A draft for client 2 totalling 205.20, as worked under Draft.
        Assert.Equal(DocumentSaveStatus.Saved, (await s.Documents.SaveDraftAsync(Draft(client: 2), null)).Status);
        // EntityId 2 keeps client 1's drafts, saved by other tests, out of these totals.
        var summary = await s.Billing.GetBillingSummaryAsync(new BillingSummaryFilter { From = data.Issued, To = DateTime.Today, EntityId = 2 });
        var indicators = await s.Billing.GetManagementIndicatorsAsync(new IndicatorPeriod(data.Issued.Year, data.Issued.Month));

        // The historical total for client 2 is FT 5 alone: 570.
        Assert.Equal(570m, summary.Currencies.Single(t => t.Source == BillingSource.Historical).Total);
        Assert.Equal(205.2m, summary.Currencies.Single(t => t.Source == BillingSource.Drafts).Total);
        // FT 1 and FT 5; the voided FT and the proforma are left out.
        Assert.Equal((342m + 570m, 2L, 1L), (indicators.Sales.Single().Total, indicators.Sales.Single().Documents, indicators.Sales.Single().VoidedDocuments));
    }

    [Fact]
    public async Task Print_issuer_is_the_company_of_the_warehouse()
    {
        // Warehouse 1 belongs to unidades 1, whose seeded address, phone and email are expected
        // back.
        var issuer = await (await SignInAsync()).Documents.GetPrintIssuerAsync(1);

        Assert.Equal(new DocumentPrintIssuer("Rua do Comércio 1", TestDatabase.TaxNumber, "222000111", "geral@empresa.ao"), issuer);
    }

    [Fact]
    public async Task An_operator_without_document_permissions_sees_and_saves_nothing()
    {
        // BALCAO's profile, Consulta, holds no keys.
        var s = await SignInAsync("BALCAO", "4321");

        // Without permission, the document reads as absent (null) rather than raising an error.
        Assert.Null(await s.Documents.GetDocumentAsync(DocumentKey.Legacy(1)));
        Assert.Equal(DocumentSaveStatus.NotAuthorized, (await s.Documents.SaveDraftAsync(Draft(), null)).Status);
        // Even without a type filter, the search returns no items.
        Assert.Empty((await s.Documents.SearchDocumentsAsync(new DocumentSearchFilter { Page = 0 })).Items);
    }
}
