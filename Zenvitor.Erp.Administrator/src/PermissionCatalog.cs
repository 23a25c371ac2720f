/*
 * Builds the permission catalogue as PermissionRow entries, each with a key, a name, a module and
 * a tree location. ReadAsync runs every query on the given connection and transaction and reads
 * the navegador table into nodes first. It then adds accounting and treasury entries, entries for
 * navigator nodes, and edit actions for listed stored modules. After that come per-document-type
 * actions for eleven document families, then warehouse and bank account actions. Every write goes
 * through Add, which keeps the first entry per key case-insensitively, so step order decides which
 * name and location win on a collision. Synthetic groups take navigator.Count plus an offset as
 * order, so they sort after navigator nodes.
 */
using System.Data;
using System.Globalization;
using Dapper;
using MySqlConnector;
using Zenvitor.Erp.Application.Accounting;

namespace Zenvitor.Erp.Administrator;

internal static class PermissionCatalog
{
    /// <summary>
    /// One navegador row after column detection. Order is its 0-based insertion index, Parent
    /// always comes from PAI and Module always from MODULO, while StoredModule comes from the
    /// column chosen by ReadNavigatorAsync.
    /// </summary>
    private sealed record NavigatorNode(
        string Key,
        string Code,
        string Name,
        string Parent,
        string Module,
        string StoredModule,
        int Order)
    {
        internal PermissionBranch Branch => new(Key, Name, Order);
    }

    /// <summary>
    /// Subgroups repeated under every document type. Key is also the first segment of the imported
    /// keys handled by LocateImported, and the first action of each list identifies the subgroup
    /// there.
    /// </summary>
    private static readonly (string Key, string Name, string Actions)[] DocumentSubgroups =
    [
        ("Linhas", "Linhas",
            "designacao|Designação,quantidade|Quantidade,unidades|Unidades,preco|Preço unitário,desconto|Desconto unitário,imposto|Imposto,validade|Validade,RemoverLinhas|Remover linhas,QuantNegativa|Quantidade negativa"),
        ("POS", "Posto de Vendas",
            "TrocarMesa|Trocar mesas,DividirConta|Dividir conta,JuntarContas|Juntar contas,TransferirItens|Transferir itens,PassarACredito|Passar para crédito,conversao|Conversão,ImprimirGuardar|Guardar sem imprimir,ImprimirA4|Imprimir A4,ImprimirPOS|Imprimir talão,POSDescontos|Desconto POS,RestringirSemStock|Restringir falta de stock,RestringirEntidadeManual|Restringir entidade manual"),
        ("Cartoes", "Cartões de Consumo",
            "LimparSaldo|Limpar saldo,TransferirSaldo|Transferir saldo,EntradaLivre|Entrada livre"),
        ("Veiculo", "Veículos",
            "VeiculoIdentificar|Identificar veículo,VeiculoQuilometragem|Quilometragem,VeiculoEstado|Estado do veículo"),
        ("pontos", "Pontos",
            "pontosAcumular|Acumular pontos,pontosDescontar|Descontar pontos")
    ];

    /// <summary>
    /// Seventeen actions given directly to each document type, so AddActions returns 17 and the
    /// five subgroup branches get orders 17 to 21.
    /// </summary>
    private const string DocumentActions =
        "view|Visualizar,add|Novo,edit|Alterar,del|Anular,print|Imprimir,reprint|Reimprimir,email|Enviar por e-mail,transformar|Transformar,ZenvitorAT|Processar Zenvitor AT,exportar|Exportar,data|Alterar data,Cambio|Alterar câmbio,Entregas|Entregas,Parcelas|Parcelas,devolucao|Devolução,SemStock|Ignorar stock,exigirEntidade|Exigir entidade";

    private const string EditActions =
        "view|Visualizar,add|Novo,edit|Alterar,del|Eliminar ou anular,print|Imprimir";

    /// <summary>
    /// Shared by warehouses and bank accounts.
    /// </summary>
    private const string StockActions =
        "view|Visualizar,edit|Movimentar,del|Eliminar";

    /// <summary>
    /// Type is the suffix of document permission keys and a reserved module key, Family is the
    /// display prefix of names, Filter selects facturas_tipo rows. Filters overlap: a stock row
    /// with no current account and no return matches DocArtigosStock, DocComprasStock and
    /// DocVendasStock and gets entries in each, kept apart by the Type suffix. Yield order gives
    /// the index used as group order.
    /// </summary>
    private static IEnumerable<(string Type, string Family, Func<DataRow, bool> Filter)> Families()
    {
        yield return ("DocArtigosStock", "Stock", IsStockDocument);
        // Purchases need a positive financial type and zero current account, return and stock
        // flags.
        yield return ("DocCompras", "Compras", r => number(r, "FINANCEIRO_TIPO_ID") > 0 && number(r, "contacorrente") == 0 && number(r, "Devolucao") == 0 && number(r, "Stock") == 0);
        yield return ("DocComprasStock", "Stock de compras", r => number(r, "Stock") != 0);
        // Purchase returns need a negative financial type, while sales returns below need a
        // positive one.
        yield return ("DevCompras", "Devoluções de compras", r => number(r, "FINANCEIRO_TIPO_ID") < 0 && number(r, "Devolucao") != 0);
        // The pattern binds "and" before "or", so COD_Permissao 1, 4 or 5 matches and 2, 3 or 6
        // does not.
        yield return ("DocTesouraria", "Tesouraria", r => number(r, "COD_Permissao") is 1 or >= 4 and <= 5);
        yield return ("DevTesouraria", "Devoluções de tesouraria", r => number(r, "contacorrente") != 0 && number(r, "Devolucao") != 0);
        yield return ("DocVendas", "Vendas", r => IsSourceDocument(r, "SalesInvoices") || IsSourceDocument(r, "WorkingDocuments"));
        yield return ("DocVendas_2", "Documentos internos", r => IsSourceDocument(r, "InternalDocuments"));
        yield return ("DocVendas_fe", "Facturação electrónica", r => IsSourceDocument(r, "FE"));
        yield return ("DocVendasStock", "Stock de vendas", IsStockDocument);
        yield return ("DevVendas", "Devoluções de vendas", r => number(r, "FINANCEIRO_TIPO_ID") > 0 && number(r, "Devolucao") != 0);
    }

    /// <summary>
    /// Returns the catalogue sorted by module, name and key. The actor is only used to read the
    /// warehouse embedded in scoped document keys.
    /// </summary>
    internal static async Task<IReadOnlyList<PermissionRow>> ReadAsync(MySqlConnection cn, MySqlTransaction tx, int actor)
    {
        var entries = new Dictionary<string, PermissionRow>(StringComparer.OrdinalIgnoreCase);
        var navigator = await ReadNavigatorAsync(cn, tx);
        var families = Families().ToArray();
        string[] storedModules =
        [
            "Funcionario", "RHProcessarTodos", "RHProcessarManual", "RHRubricas",
            "instSecServicos", "instAtecnicaServicos", "instASocialServicos", "FichaProjecto", "TBLImobilizado",
            "TBL_Docs", "Veiculos", "EntAvencas", "TesourariaDespesas", "LivroRegistos", "CBLLigacoes", "Artigo"
        ];
        // A navigator key is reserved when it is the parent of some node, a stored module, a
        // family type or one of the two group keys used below. Reserved nodes keep their own
        // branch with an access row instead of sitting in their parent as an action.
        var reservedModules = navigator.Values.Select(node => node.Parent)
            .Concat(storedModules)
            .Concat(families.Select(family => family.Type))
            .Concat(["Armazem", "TesourariaBancosContas"])
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Configure goes to Configuração (offset 1), Close and Reopen to Períodos (offset 2), all
        // others to Lançamentos e apuramentos (offset 0). The action order is the enum's integer
        // value.
        foreach (AccountingPermission permission in Enum.GetValues<AccountingPermission>())
        {
            var (groupName, groupOrder) = permission == AccountingPermission.Configure
                ? ("Configuração", 1)
                : permission is AccountingPermission.Close or AccountingPermission.Reopen
                    ? ("Períodos", 2)
                    : ("Lançamentos e apuramentos", 0);
            Add(entries, AccountingCatalog.PermissionKey(permission), AccountingCatalog.PermissionName(permission),
                "Contabilidade", Module(navigator, "Contabilidade").Append(groupName, groupName, navigator.Count + groupOrder),
                actionOrder: (int)permission);
        }

        // With eleven families, treasury operations get navigator.Count + 11, configuration +12,
        // rubrics +13 and the accounts group below +14, after the family groups at +0 to +10.
        var treasuryModuleLocation = Module(navigator, "Tesouraria");
        var treasuryOperations = treasuryModuleLocation.Append(
            "operacoes", "Operações de tesouraria", navigator.Count + families.Length);
        // Added before navigator nodes, so these names and locations win if the navigator holds
        // the same keys.
        Add(entries, "CSharpTesouraria", "Consultar Tesouraria", "Tesouraria", treasuryOperations, actionOrder: 0);
        Add(entries, "CSharpTesourariaLancamentos", "Efectuar e estornar lançamentos", "Tesouraria", treasuryOperations, actionOrder: 1);
        Add(entries, "CSharpTesourariaConfiguracao", "Gerir contas, classificações e orçamentos", "Tesouraria",
            treasuryModuleLocation.Append("configuracao", "Configuração", navigator.Count + families.Length + 1));
        Add(entries, "TesourariaDespesas-Rubricas", "Rubricas e orçamentação mensal", "Tesouraria",
            treasuryModuleLocation.Append("rubricas", "Rubricas e orçamentos", navigator.Count + families.Length + 2));

        foreach (var node in navigator.Values)
        {
            var navigatorPath = NavigatorPath(node, navigator);
            bool pathPermission = reservedModules.Contains(node.Key);
            // Non-reserved nodes deeper than two levels are listed inside their parent location;
            // for example, a leaf at Vendas/Documentos/Leaf appears in Vendas/Documentos. Reserved
            // nodes, shallow nodes and staff items keep their full path.
            var location = pathPermission || navigatorPath.Path.Length <= 2 || StaffItem(node.Key).HasValue
                ? navigatorPath
                : navigatorPath.Parent();
            // Reserved nodes get order -1, so their access row sorts ahead of their actions:
            // "Acesso ao módulo" at the top level, "Acesso ao item" deeper.
            Add(entries, node.Key, node.Name, node.StoredModule, location,
                pathPermission ? (navigatorPath.Path.Length == 1 ? "Acesso ao módulo" : "Acesso ao item") : null,
                pathPermission ? -1 : node.Order);
        }

        foreach (var storedModule in storedModules)
        {
            // Stored modules missing from the navigator get no edit actions.
            if (!navigator.TryGetValue(storedModule, out NavigatorNode? node)) continue;
            // Relies on the navigator loop having added this key; keys over 150 characters are
            // never added, and the indexer throws then.
            var permission = entries[storedModule];
            var location = NavigatorPath(node, navigator);
            // Keys look like "Artigo;{code};view". Orders start at navigator.Count, and the
            // returned order lets Artigo's extra actions follow the five edit actions.
            int nextOrder = AddActions(entries, $"{storedModule};{node.Code};", "", EditActions, permission.Name,
                location, navigator.Count);
            if (storedModule == "Artigo")
            {
                AddActions(entries, $"{storedModule};{node.Code};", "",
                    "stock|Stock,PCU|Custo último,PCM|Custo médio,PVP|Preço de venda,rappel|Descontos,lotes|Lotes,assemblagem|Assemblagem,recalculo|Recalcular,extrato|Extracto,acertos|Acertos,pontos|Pontos",
                    permission.Name, location, nextOrder);
            }
        }

        // The actor's warehouse, 0 when null, is embedded in keys of repeated document codes.
        var warehouse = await cn.ExecuteScalarAsync<int>(
            "SELECT COALESCE(SUBUNIDADE_ID,0) FROM utilizador WHERE ID=@actor", new { actor }, tx);
        // Keeps types whose authorisation level is at most 3, with null counted as 0. The ORDER BY
        // decides which row of a repeated code gets the unscoped key.
        var documentTypes = await ReadTableAsync(cn, tx, """
            SELECT ID,TIPO,DESCRICAO,Stock,contacorrente,Devolucao,FINANCEIRO_TIPO_ID,COD_Permissao,SAFTSourceDocuments
            FROM facturas_tipo WHERE COALESCE(NivelAutorizacao,0)<=3 ORDER BY PROFORMA,ENCOMENDA,STOCK,FINANCEIRO,DESCRICAO,ID
            """);
        // family is the 0-based family index used as group order, and prefix is the family display
        // name.
        foreach (var ((type, prefix, filter), family) in families.Select((family, index) => (family, index)))
        {
            // Tracks codes per family only, so the same code in another family is unscoped again.
            var types = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rows = documentTypes.Where(filter);
            if (type == "DocTesouraria") rows = rows.OrderBy(r => text(r, "DESCRICAO")).ThenBy(r => number(r, "ID"));
            var familyLocation = NavigatorGroup(navigator, type, DocumentModule(type), DocumentFamilyName(type), family);
            int nextOrder = navigator.Count;
            foreach (var row in rows)
            {
                string code = text(row, "TIPO");
                if (code.Length == 0) continue;
                int id = number(row, "ID");
                // The first row of a code uses the family type as key, and later rows add ID and
                // warehouse scope. Example: the first FT row in DocVendas gives
                // "DocTipo;FT;view;DocVendas"; another FT row with ID 42 and warehouse 3 gives
                // "DocTipo;FT;view;DocVendas;DOCID=42;ARM=3", labelled "FT · ID 42".
                string scope = types.Add(code) ? "" : $";DOCID={id};ARM={warehouse}";
                string key = type + scope;
                string label = scope.Length == 0 ? code : $"{code} · ID {id}";
                string name = $"{prefix} · {text(row, "DESCRICAO")} [{label}]";
                // The branch key contains the whole permission key, so repeated codes get separate
                // branches.
                var typeLocation = familyLocation.Append("DocTipo;" + code + ";" + key,
                    text(row, "DESCRICAO") + " [" + label + "]", nextOrder++);
                var typeKeyPrefix = "DocTipo;" + code + ";";
                int nextPermissionOrder = AddActions(entries, typeKeyPrefix, ";" + key, DocumentActions, name, typeLocation);
                foreach (var group in DocumentSubgroups)
                {
                    // Subgroup actions share the type's prefix and suffix, e.g.
                    // "DocTipo;FT;designacao;DocVendas", and sit in a child branch of the type.
                    AddActions(entries, typeKeyPrefix, ";" + key, group.Actions, name,
                        typeLocation.Append(group.Key, group.Name, nextPermissionOrder++));
                }
            }
        }

        var warehouses = await cn.QueryAsync<WarehouseRow>(
            "SELECT ID AS Id,COALESCE(NOME,'') AS Name FROM sub_unidades ORDER BY ID", transaction: tx);
        // When no Armazem node exists, the group is created under Geral with order navigator.Count
        // + 11.
        var warehouseGroup = NavigatorGroup(navigator, "Armazem", "Geral", "Armazéns", families.Length);
        int warehouseOrder = navigator.Count;
        foreach (var item in warehouses)
        {
            var prefix = $"Armazem;{item.Id}";
            var warehouseLocation = warehouseGroup.Append(prefix, $"{item.Name} [ID {item.Id}]", warehouseOrder++);
            // The access row "Armazem;{id}" takes order -1, and its actions are
            // "Armazem;{id};view", "edit" and "del".
            Add(entries, prefix, item.Name, "Armazéns", warehouseLocation, "Acesso ao armazém", -1);
            AddActions(entries, prefix + ";", "", StockActions, item.Name, warehouseLocation);
        }

        var accounts = await ReadTableAsync(cn, tx,
            "SELECT c.ID,b.Nome AS Banco,c.CONTA FROM contas c LEFT JOIN bancos b ON b.ID=c.BANCO_ID WHERE c.ID<>0 ORDER BY b.Nome,c.CONTA,c.ID");
        var accountGroup = NavigatorGroup(navigator, "TesourariaBancosContas", "Tesouraria", "Contas", families.Length + 3);
        int accountOrder = navigator.Count;
        // Groups accounts by name case-insensitively to find shared names.
        var accountsByName = accounts.ToLookup(row => text(row, "CONTA"), StringComparer.OrdinalIgnoreCase);
        foreach (var account in accounts)
        {
            string name = text(account, "CONTA");
            // A ';' in the name would add segments to the semicolon-separated keys, so those names
            // are skipped along with empty ones.
            if (name.Length == 0 || name.Contains(';')) continue;
            var sameName = accountsByName[name];
            // The first row of the group sets the spelling, so "CAIXA" and "Caixa" share one name
            // key.
            string canonicalName = text(sameName.First(), "CONTA");
            string nameKey = "Contas;" + canonicalName;
            string bank = text(account, "Banco");
            string label = bank.Length == 0 ? canonicalName : bank + " · " + canonicalName;
            int id = number(account, "ID");
            string key = $"{nameKey};{id}";
            var accountLocation = accountGroup.Append(key, $"{label} [ID {id}]", accountOrder++);
            AddActions(entries, key + ";", "", StockActions, $"{label} [ID {id}]", accountLocation);
            // Name-level rows exist only for unique names. Two accounts named Caixa with IDs 5 and
            // 9 get only "Contas;Caixa;5;view" and "Contas;Caixa;9;view" style keys; a lone Caixa
            // also gets "Contas;Caixa" and "Contas;Caixa;view" labelled "(por nome)".
            if (sameName.Count() == 1)
            {
                Add(entries, nameKey, label, "Tesouraria", accountLocation, "Acesso à conta (por nome)", -1);
                AddActions(entries, nameKey + ";", "", StockActions, label, accountLocation, labelSuffix: " (por nome)");
            }
        }

        return entries.Values.OrderBy(x => x.Module).ThenBy(x => x.Name).ThenBy(x => x.Key).ToArray();
    }

    /// <summary>
    /// Used when the navigator lacks the family key; the default covers the DocVendas families and
    /// DevVendas.
    /// </summary>
    private static string DocumentModule(string family) => family switch
    {
        "DocArtigosStock" => "Artigos",
        "DocCompras" or "DocComprasStock" or "DevCompras" => "Compras",
        "DocTesouraria" or "DevTesouraria" => "Tesouraria",
        _ => "Vendas",
    };

    /// <summary>
    /// The default covers DevCompras, DevTesouraria and DevVendas.
    /// </summary>
    private static string DocumentFamilyName(string family) => family switch
    {
        "DocVendas" => "Documentos de Venda",
        "DocVendas_2" => "Documentos Internos",
        "DocVendas_fe" => "Documentos FE",
        "DocCompras" => "Documentos de Compra",
        "DocTesouraria" => "Documentos de Tesouraria",
        "DocArtigosStock" or "DocComprasStock" or "DocVendasStock" => "Documentos de Stock",
        _ => "Devoluções",
    };

    private static async Task<Dictionary<string, NavigatorNode>> ReadNavigatorAsync(MySqlConnection cn, MySqlTransaction tx)
    {
        var rows = await ReadTableAsync(cn, tx, "SELECT CODIGO,CHAVE,NOME,DESCRICAO,MODULO,PAI FROM navegador ORDER BY CODIGO,CHAVE");
        // Detects a layout shifted one column right: no CODIGO longer than one character while
        // some CHAVE is. Code then comes from CHAVE, key from NOME, description from DESCRICAO and
        // stored module from MODULO.
        bool columnsShifted = !rows.Any(r => text(r, "CODIGO").Length > 1)
            && rows.Any(r => text(r, "CHAVE").Length > 1);
        var result = new Dictionary<string, NavigatorNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            string code = text(row, columnsShifted ? "CHAVE" : "CODIGO");
            string key = text(row, columnsShifted ? "NOME" : "CHAVE");
            // Skips rows whose code is not 1 to 6 characters long or whose key is empty.
            if (code.Length is < 1 or > 6 || key.Length == 0) continue;
            string description = text(row, columnsShifted ? "DESCRICAO" : "NOME");
            // TryAdd keeps the first row per key in CODIGO,CHAVE order. result.Count before
            // insertion gives the 0-based order, and an empty description falls back to the key.
            result.TryAdd(key, new(key, code, description.Length == 0 ? key : description,
                text(row, "PAI"), text(row, "MODULO"), text(row, columnsShifted ? "MODULO" : "PAI"), result.Count));
        }

        return result;
    }

    private static PermissionLocation NavigatorPath(
        NavigatorNode node, IReadOnlyDictionary<string, NavigatorNode> navigator)
    {
        if (node.Key.Equals("Navegador", StringComparison.OrdinalIgnoreCase))
            return Module(navigator, "Geral").Append(node.Key, "Navegador", node.Order);
        // Builds the chain by following Parent until a node under Navegador, a parent missing from
        // the navigator, or a repeated key, which stops cycles.
        var branches = new List<PermissionBranch> { node.Branch };
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { node.Key };
        var current = node;
        while (!current.Parent.Equals("Navegador", StringComparison.OrdinalIgnoreCase)
            && navigator.TryGetValue(current.Parent, out NavigatorNode? parent)
            && visited.Add(parent.Key))
        {
            branches.Add(parent.Branch);
            current = parent;
        }

        // Reversed so the topmost node comes first.
        branches.Reverse();
        if (current.Parent.Equals("Navegador", StringComparison.OrdinalIgnoreCase))
            return new PermissionLocation(branches.ToArray());
        // An orphan chain goes under its top node's module, or under "Permissões importadas" when
        // MODULO is empty.
        string module = current.Module.Length == 0 ? "Permissões importadas" : current.Module;
        var moduleLocation = Module(navigator, module);
        // A staff item with no parent found returns its staff group under the module, without its
        // own branch, at order navigator.Count + group order.
        if (branches.Count == 1 && StaffItem(node.Key) is var staff && staff.HasValue)
            return moduleLocation.Append(staff.Value.Group, staff.Value.Group, navigator.Count + staff.Value.Order);
        // The top node is the module itself, so it is not repeated. Otherwise, a node A with
        // missing parent and module Vendas yields Vendas/A.
        if (current.Key.Equals(module, StringComparison.OrdinalIgnoreCase))
            return new PermissionLocation(branches.ToArray());
        return new PermissionLocation(moduleLocation.Path.Concat(branches).ToArray());
    }

    /// <summary>
    /// View and edit keys of one area share a group name and order.
    /// </summary>
    private static (string Group, int Order)? StaffItem(string key) => key switch
    {
        "CSharpRHFuncionarios" or "CSharpRHFuncionariosEditar" => ("Funcionários", 0),
        "CSharpRHPonto" or "CSharpRHPontoEditar" => ("Ponto e férias", 1),
        "CSharpRHParametros" or "CSharpRHParametrosEditar" => ("Parâmetros", 2),
        "CSharpRHFolha" or "CSharpRHFecho" => ("Folha salarial", 3),
        "CSharpRHPagamentos" or "CSharpRHPagamentosEditar" => ("Pagamentos", 4),
        _ => null
    };

    /// <summary>
    /// Unknown keys get a branch named by the key with order int.MaxValue, so it sorts last.
    /// </summary>
    private static PermissionLocation Module(IReadOnlyDictionary<string, NavigatorNode> navigator, string key)
        => new(navigator.TryGetValue(key, out NavigatorNode? node)
            ? node.Branch
            : new PermissionBranch(key, key, int.MaxValue));

    private static PermissionLocation NavigatorGroup(
        IReadOnlyDictionary<string, NavigatorNode> navigator, string key, string module, string name, int order)
    {
        // Prefers the node's own navigator path; otherwise it builds a group under the module at
        // navigator.Count + order.
        return navigator.TryGetValue(key, out NavigatorNode? node)
            ? NavigatorPath(node, navigator)
            : Module(navigator, module).Append(key, name, navigator.Count + order);
    }

    /// <summary>
    /// Imported keys shaped "{subgroup};{code};{rest}" move to the location of the subgroup's first
    /// action and become its group access row with order -1. Example: "POS;FT;DocVendas" looks up
    /// "DocTipo;FT;TrocarMesa;DocVendas". Any other key, or one whose lookup fails, is returned
    /// unchanged.
    /// </summary>
    internal static PermissionRow LocateImported(
        PermissionRow permission, IReadOnlyDictionary<string, PermissionRow> definitions)
    {
        var parts = permission.Key.Split(';');
        if (parts.Length >= 3)
        {
            var definition = DocumentSubgroups.FirstOrDefault(group =>
                group.Key.Equals(parts[0], StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault yields a tuple with null Key when no subgroup matches
            // case-insensitively.
            if (definition.Key is not null)
            {
                // Takes the action key before the first '|'.
                string firstAction = definition.Actions.Split('|', 2)[0];
                string parent = $"DocTipo;{parts[1]};{firstAction};{string.Join(';', parts.Skip(2))}";
                if (definitions.TryGetValue(parent, out PermissionRow? parentPermission))
                    return permission with { Location = parentPermission.Location, ActionLabel = "Acesso ao grupo", ActionOrder = -1 };
            }
        }

        return permission;
    }

    /// <summary>
    /// Stock-flagged rows with no current account and no return.
    /// </summary>
    internal static bool IsStockDocument(DataRow r) => number(r, "Stock") != 0 && number(r, "contacorrente") == 0 && number(r, "Devolucao") == 0;

    internal static bool IsSourceDocument(DataRow r, string source) => text(r, "SAFTSourceDocuments").Equals(source, StringComparison.OrdinalIgnoreCase);

    private static async Task<DataRow[]> ReadTableAsync(MySqlConnection cn, MySqlTransaction tx, string sql)
    {
        await using var command = new MySqlCommand(sql, cn, tx);
        await using var reader = await command.ExecuteReaderAsync();
        using var table = new DataTable();
        table.Load(reader);
        // Rows go into an array, so documentTypes can be filtered once per family.
        return table.Rows.Cast<DataRow>().ToArray();
    }

    /// <summary>
    /// DBNull becomes an empty string, and the result is trimmed.
    /// </summary>
    private static string text(DataRow row, string field) => Convert.ToString(row[field], CultureInfo.InvariantCulture)?.Trim() ?? "";
    /// <summary>
    /// DBNull becomes 0; non-numeric text throws.
    /// </summary>
    private static int number(DataRow row, string field) => row[field] is DBNull ? 0 : Convert.ToInt32(row[field], CultureInfo.InvariantCulture);

    private static void Add(
        Dictionary<string, PermissionRow> entries,
        string key,
        string name,
        string module,
        PermissionLocation location,
        string? actionLabel = null,
        int actionOrder = int.MaxValue)
    {
        // Empty keys or keys over 150 characters are dropped, an existing key keeps its earlier
        // entry, and an empty name falls back to the key.
        if (key.Length is > 0 and <= 150) entries.TryAdd(key, new PermissionRow(
            key, name.Length == 0 ? key : name, module)
        { Location = location, ActionLabel = actionLabel, ActionOrder = actionOrder });
    }

    /// <summary>
    /// Adds one row per "action|label" item with key prefix + action + suffix. The label plus
    /// labelSuffix becomes the action label, and orders run consecutively from startOrder. Each
    /// item must contain '|'.
    /// </summary>
    private static int AddActions(
        Dictionary<string, PermissionRow> entries,
        string prefix,
        string suffix,
        string actions,
        string module,
        PermissionLocation location,
        int startOrder = 0,
        string labelSuffix = "")
    {
        foreach (var item in actions.Split(','))
        {
            var parts = item.Split('|');
            Add(entries, prefix + parts[0] + suffix, parts[1], module, location, parts[1] + labelSuffix, startOrder++);
        }

        // Returns the next free order for follow-on actions.
        return startOrder;
    }
}
