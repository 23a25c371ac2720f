/*
 * Builds the Administrator's window entirely in code: each tab pairs rows of fields and buttons
 * with an optional grid, and each button hands its work to a job class such as the signed-in
 * OperatorAdministration session, the migration runner, PostProfiles, ProductUpdates or the SAF-T
 * reader and export. Every button goes through Do, so a job reports a problem by throwing, and the
 * message lands in the status line. Most jobs need a session: Session throws until SignInAsync
 * succeeds, and Runner() also reuses the target recorded at sign-in. Reads keep copies of rows as
 * read so that saves can compare the edited grid row with its original, and the profile editor
 * shares the opened profile and its tree between the tree view, the check boxes and the save and
 * remove buttons.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Zenvitor.Erp.Administrator.Saft;
using Zenvitor.Erp.Administrator.Startup;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.Configuration;
using Zenvitor.Erp.Infrastructure.MySql;
using Zenvitor.Migration.Core;

namespace Zenvitor.Erp.Administrator;

/// <summary>
/// The Administrator's window, built in code: the server and company sign-in, then one tab per job.
/// Each button calls the job's class; lists show in the tab's grid and messages in the status line.
/// </summary>
internal sealed class MainWindow : Window
{
    /// <summary>
    /// Port fields are parsed with int.Parse or uint.Parse only when a job uses them, so text that
    /// is not a number throws inside the job, and Do shows the message instead of crashing.
    /// </summary>
    private readonly TextBox host = new() { Text = "127.0.0.1" }, port = new() { Text = "3306" }, database = new(), user = new() { Text = "root" },
        login = new(), companyName = new(), taxNumber = new(), warehouseName = new(), currency = new() { Text = "AOA" }, administratorName = new(),
        reference = new(), profileName = new(), profileDescription = new(), permissionFilter = new(),
        postUser = new(), postName = new(), warehouseId = new(), cloudDestination = new(), cloudEndpoint = new(), cloudApiHost = new(), cloudCompany = new(),
        cloudTaxId = new(), cloudHeader = new(), cloudPrefix = new(), cloudHosts = new(), cloudHostOverride = new(), cloudSslCa = new(),
        cloudPort = new() { Text = "3306" }, cloudDays = new() { Text = "1" }, cloudVersion = new();
    /// <summary>
    /// pinChange and cloudKey are cleared after a successful save. On a failed save they keep their
    /// text, so the user can retry.
    /// </summary>
    private readonly PasswordBox password = new(), pin = new(), postPassword = new(), pinChange = new(), cloudKey = new();
    private readonly CheckBox postCanEdit = new() { Content = "Pode editar entidades" }, postDefault = new() { Content = "Empresa principal do posto", IsChecked = true };
    /// <summary>
    /// area's selected item is cast to string for reading and saving configuration. units shows the
    /// NOME column of the companies table and yields its ID as SelectedValue. mode and exported
    /// pass their chosen strings unchanged into the SAF-T options.
    /// </summary>
    private readonly ComboBox area = new() { ItemsSource = OperatorAdministration.ConfigurationAreas, SelectedIndex = 0 },
        units = new() { DisplayMemberPath = "NOME", SelectedValuePath = "ID" }, mode = new() { ItemsSource = new[] { "F", "Q" }, SelectedIndex = 0 },
        exported = new() { ItemsSource = new[] { "Todos", "Exportados", "Não exportados" }, SelectedIndex = 0 };
    /// <summary>
    /// The default period is the whole previous month, from the first of last month to the day
    /// before this month's first. In January this gives December of the previous year.
    /// </summary>
    private readonly DatePicker start = new() { SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1) },
        end = new() { SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1) };
    /// <summary>
    /// Grids create their columns from the row type and show no blank new row, so rows are only
    /// added by the Novo button.
    /// </summary>
    private readonly DataGrid connectionGrid = Grid(), users = Grid(), configuration = Grid(), navigator = Grid(), profiles = Grid(), posts = Grid(), products = Grid();
    private readonly TreeView groups = new() { MinWidth = 260 };
    private readonly ListBox choices = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };
    /// <summary>
    /// Null until a sign-in succeeds. It is replaced at each sign-in and signed out when the window
    /// closes.
    /// </summary>
    private OperatorAdministration? session;
    /// <summary>
    /// The target used by the current session. Runner() uses it rather than the fields, so later
    /// edits to the connection fields do not redirect migrations away from the signed-in database.
    /// </summary>
    private MigrationTarget? signedTarget;
    /// <summary>
    /// Keyed by row Id and filled with copies, because the grid edits the objects it shows.
    /// </summary>
    private Dictionary<int, UserRow> userOriginals = [];
    private Dictionary<int, ConfigurationRecord> configurationOriginals = [];
    /// <summary>
    /// The profile opened in the Perfis tab. OpenPermissionsAsync sets it together with tree, which
    /// holds the granted flags that the check boxes change.
    /// </summary>
    private ProfilePermissions? permissions;
    private PermissionTree? tree;
    /// <summary>
    /// Remover seleccionado indexes this list with the posts grid's SelectedIndex. That works
    /// because the grid shows a projection of this list in the same order.
    /// </summary>
    private IReadOnlyList<OperationalCompanyProfile> companies = [];
    /// <summary>
    /// The products grid is projected from this list in order, so the grid's SelectedIndex picks
    /// the same product here.
    /// </summary>
    private List<InstalledProduct> installed = [];

    /// <summary>
    /// Every job that needs a signed-in company reads this property. It throws with a message
    /// telling the user to sign in first.
    /// </summary>
    private OperatorAdministration Session => session ?? throw new InvalidOperationException("Entre primeiro numa empresa (separador Ligação).");

    /// <summary>The Administrator is installed in the Administrator folder of the ERP's folder.</summary>
    private static string ErpRoot => Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!;

    internal MainWindow()
    {
        Title = "Administrador Zenvitor ERP"; Width = 1100; Height = 720;
        var tabs = new TabControl();
        // The migration buttons go through Runner(), so they need a session. Iniciar MySQL local
        // uses only the host and port fields.
        tabs.Items.Add(Tab("Ligação", connectionGrid,
            Row(Field("Servidor", host), Field("Porta", port), Field("Base", database), Field("Utilizador MySQL", user), Field("Senha MySQL", password),
                Field("Login", login), Field("PIN", pin)),
            Row(Do("Iniciar MySQL local", async () => status.Text = (await new AdministratorMySqlStarter().StartAsync(host.Text.Trim(), int.Parse(port.Text))).Message),
                Do("Entrar", SignInAsync),
                Do("Consultar migrações", async () => connectionGrid.ItemsSource = await Runner().InspectAsync()),
                Do("Aplicar migrações", async () => { connectionGrid.ItemsSource = await Runner().ApplyAsync(); status.Text = "Migrações aplicadas."; })),
            Row(Field("Empresa", companyName), Field("NIF", taxNumber), Field("Armazém", warehouseName), Field("Moeda", currency),
                Field("Nome do administrador", administratorName),
                Do("Nova plataforma (login e PIN acima)", async () =>
                {
                    // Provisioning needs no session. It works from the connection fields, and its
                    // Progress, created on the UI thread, posts each message back to the status
                    // line.
                    var model = await PlatformProvisioning.InitializeAsync(Target(),
                        new NewPlatform(companyName.Text, taxNumber.Text, warehouseName.Text, currency.Text, administratorName.Text, login.Text), pin.Password,
                        new Progress<MigrationProgress>(progress => status.Text = progress.Message));
                    // The runner's remaining migrations too, so the desktop finds its tables.
                    connectionGrid.ItemsSource = await Runner(Target()).ApplyAsync();
                    status.Text = "Plataforma criada e pronta para o ERP: modelo " + model + ", migrações aplicadas.";
                }))));
        tabs.Items.Add(Tab("Utilizadores", users, Row(Do("Actualizar", ReadUsersAsync),
            Do("Novo", () =>
            {
                // Builds a new list because the grid's source is replaced rather than edited. The
                // added row starts with profile, level and warehouse 1, and unless its Id matches
                // a row as read, SaveUserAsync finds no original for it.
                users.ItemsSource = ((IEnumerable<UserRow>?)users.ItemsSource ?? []).Append(new UserRow() with { ProfileId = 1, Level = 1, WarehouseId = 1 }).ToList();
                return Task.CompletedTask;
            }),
            Field("PIN novo (opcional)", pinChange), Do("Gravar seleccionado", SaveUserAsync))));
        tabs.Items.Add(Tab("Configuração", configuration, Row(area, Do("Ler", ReadConfigurationAsync),
            Do("Gravar seleccionado", async () =>
            {
                var input = Selected<ConfigurationRecord>(configuration);
                // The indexer throws if the selected row's Id was not loaded by
                // ReadConfigurationAsync. The read afterwards refreshes both the grid and the
                // originals.
                await Session.SaveConfigurationAsync((string)area.SelectedItem, configurationOriginals[input.Id], input);
                await ReadConfigurationAsync();
            }))));
        tabs.Items.Add(Tab("Navegador", navigator, Row(Field("Base de referência", reference),
            Do("Comparar", async () => navigator.ItemsSource = await Session.CompareNavigatorAsync(reference.Text.Trim())),
            Do("Aplicar seleccionado", async () =>
            {
                // After applying one change, the comparison is run again so the grid shows only
                // the differences that remain.
                await Session.ApplyNavigatorAsync(Selected<NavigatorChange>(navigator));
                navigator.ItemsSource = await Session.CompareNavigatorAsync(reference.Text.Trim());
            }))));
        // The check-box list follows both the selected group and the filter text.
        groups.SelectedItemChanged += (_, _) => ShowChoices();
        permissionFilter.TextChanged += (_, _) => ShowChoices();
        var permissionPanel = new DockPanel();
        // A DockPanel fills the remaining space with its last child, so the choices list takes
        // everything to the right of the group tree.
        DockPanel.SetDock(groups, Dock.Left); permissionPanel.Children.Add(groups); permissionPanel.Children.Add(choices);
        var profilePanel = new Grid();
        // The profile list gets one share of the width and the permission panel two, so
        // permissions take two thirds.
        profilePanel.ColumnDefinitions.Add(new()); profilePanel.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
        System.Windows.Controls.Grid.SetColumn(permissionPanel, 1); profilePanel.Children.Add(profiles); profilePanel.Children.Add(permissionPanel);
        // Abrir permissões passes null when no profile row is selected, which is the same call
        // Novo perfil makes.
        tabs.Items.Add(Tab("Perfis", profilePanel, Row(Do("Actualizar", async () => profiles.ItemsSource = await Session.ProfilesAsync()),
            Do("Abrir permissões", () => OpenPermissionsAsync((profiles.SelectedItem as ProfileRow)?.Id)), Do("Novo perfil", () => OpenPermissionsAsync(null)),
            Field("Nome", profileName), Field("Descrição", profileDescription), Field("Filtrar", permissionFilter),
            Do("Gravar perfil", async () =>
            {
                // tree is set together with permissions, so once a profile is open, tree holds the
                // keys granted in the check boxes.
                await Session.SaveProfileAsync(permissions ?? throw new InvalidOperationException("Abra um perfil."), profileName.Text, profileDescription.Text, tree!.GrantedKeys());
                // The profile is reopened by its trimmed name, and Single throws if no row or more
                // than one row has that name.
                var list = await Session.ProfilesAsync(); profiles.ItemsSource = list;
                // Read again, since a save compares with the profile as read.
                await OpenPermissionsAsync(list.Single(row => row.Name == profileName.Text.Trim()).Id); status.Text = "Perfil gravado.";
            }),
            Do("Remover perfil", async () =>
            {
                await Session.RemoveProfileAsync(permissions ?? throw new InvalidOperationException("Abra um perfil."));
                // Clears the shared profile and both permission lists, so Gravar perfil and
                // Remover perfil throw "Abra um perfil." until another profile is opened.
                permissions = null; groups.Items.Clear(); choices.Items.Clear(); profiles.ItemsSource = await Session.ProfilesAsync(); status.Text = "Perfil removido.";
            }))));
        tabs.Items.Add(Tab("Licenças", null, Row(Do("Importar ficheiro de licença…", ImportLicenseAsync), Do("Autorizar no MyZenvitor…", PairAsync))));
        // Testar and Gravar connect with PostTarget: the server and database from the Ligação tab,
        // but with the operational user and password typed here.
        tabs.Items.Add(Tab("Postos", posts, Row(Field("Utilizador operacional", postUser), Field("Senha", postPassword), Field("Nome no posto", postName),
            postCanEdit, postDefault,
            Do("Testar", async () => status.Text = $"Ligação válida: {await PostProfiles.TestAsync(PostTarget())} operadores."),
            Do("Gravar", async () => { await PostProfiles.SaveAsync(PostTarget(), postName.Text, postCanEdit.IsChecked == true, postDefault.IsChecked == true); await ReadPostsAsync(); }),
            Do("Ler", ReadPostsAsync),
            Do("Remover seleccionado", async () => { await PostProfiles.RemoveAsync(companies[Index(posts)]); await ReadPostsAsync(); })),
            Row(Field("Cloud: destino", cloudDestination), Field("Endpoint de descoberta", cloudEndpoint), Field("Host da API", cloudApiHost),
                Field("ID público da empresa", cloudCompany), Field("NIF da empresa", cloudTaxId), Field("Cabeçalho da chave", cloudHeader),
                Field("Prefixo da chave", cloudPrefix), Field("Chave da API", cloudKey), Field("Hosts de base aprovados (vírgulas)", cloudHosts),
                Field("Host em vez de localhost", cloudHostOverride), Field("CA (ficheiro)", cloudSslCa), Field("Porta da base", cloudPort),
                Field("Dias de contagem", cloudDays), Field("Versão do cliente", cloudVersion), Do("Gravar ligação cloud", SaveCloudAsync))));
        tabs.Items.Add(Tab("Actualizações", products, Row(Do("Consultar", ReadProductsAsync), Do("Descarregar e instalar seleccionado", async () =>
        {
            // Index throws before any download if no row is selected.
            var product = installed[Index(products)];
            // A product without a catalogue package throws here. Download progress text is shown
            // in the status line.
            await ProductUpdates.DownloadAsync(product.Package ?? throw new InvalidOperationException("O produto não tem um instalador publicado."),
                new Progress<string>(text => status.Text = text), CancellationToken.None);
            // CreateDirectory also succeeds when the folder exists, and returns its full path for
            // the installer logs.
            var logs = Directory.CreateDirectory(Path.Combine(ProductUpdates.CacheDirectory, "Registos")).FullName;
            // ApplyAsync receives the ERP folder above this program's folder and the window's
            // Close method as a callback, and its result becomes the status text.
            status.Text = await ProductUpdates.ApplyAsync(product, ErpRoot, false, logs, Close, CancellationToken.None);
        }))));
        // The companies table's DefaultView becomes the combo's source, which is why units uses
        // NOME and ID as its paths.
        tabs.Items.Add(Tab("SAF-T", null, Row(Do("Ler empresas", async () => units.ItemsSource = (await MySqlReader.CompaniesAsync(Session)).Companies.DefaultView),
            Field("Empresa", units), Field("Armazém (ID, opcional)", warehouseId), Field("Início", start), Field("Fim", end), Field("Ficheiro", mode),
            Field("Documentos", exported), Do("Exportar…", ExportSaftAsync))));
        var layout = new DockPanel();
        // status is docked at the bottom before the tabs are added, so the tabs fill whatever
        // space is left.
        DockPanel.SetDock(status, Dock.Bottom); layout.Children.Add(status); layout.Children.Add(tabs);
        Content = layout;
        Closed += (_, _) => session?.SignOut();
    }

    private async Task SignInAsync()
    {
        // The old session is dropped before the new sign-in, so a failed sign-in leaves no session
        // rather than the previous company's.
        session?.SignOut(); session = null;
        var target = Target();
        session = await OperatorAdministration.SignInAsync(target, login.Text, pin.Password);
        // Set only after the sign-in succeeds, so it always matches the current session.
        signedTarget = target;
        status.Text = "Sessão iniciada em " + target.Database + ".";
    }

    /// <summary>
    /// Built from the fields at each call, and uint.Parse throws on a port that is not a number.
    /// </summary>
    private MigrationTarget Target() => new(host.Text.Trim(), uint.Parse(port.Text), database.Text.Trim(), user.Text.Trim(), password.Password);

    private MigrationTarget PostTarget() => Target() with { User = postUser.Text.Trim(), Password = postPassword.Password };

    /// <summary>Migrations run on the signed-in company's database, as the desktop's messages ask the Administrator to do.</summary>
    private SqlMigrationRunner Runner()
    {
        // Reading Session throws when no one is signed in, before the null-forgiving read of
        // signedTarget.
        _ = Session;
        return Runner(signedTarget!);
    }

    /// <summary>
    /// AdministrationConnection checks the database name and opens it over TLS. The runner's log
    /// output is discarded.
    /// </summary>
    private static SqlMigrationRunner Runner(MigrationTarget target) => new(new AdministrationConnection(target), NullLogger<SqlMigrationRunner>.Instance);

    private async Task ReadUsersAsync()
    {
        var list = await Session.UsersAsync();
        // Copies, since the grid edits the rows it shows and a save compares with the row as read.
        userOriginals = list.ToDictionary(row => row.Id, row => row with { });
        users.ItemsSource = list.ToList();
    }

    private async Task SaveUserAsync()
    {
        var input = Selected<UserRow>(users);
        // Null for a row that has no copy as read. That is what a row added with Novo passes to
        // SaveUserAsync.
        var original = userOriginals.GetValueOrDefault(input.Id);
        var additional = await Session.AdditionalProfilesAsync(original?.Id);
        // An empty PIN box passes null rather than an empty PIN.
        await Session.SaveUserAsync(original, input, pinChange.Password.Length == 0 ? null : pinChange.Password, additional, additional ?? []);
        // Reading again refreshes userOriginals, so the next save compares with the data just
        // saved.
        pinChange.Clear(); await ReadUsersAsync(); status.Text = "Utilizador gravado.";
    }

    private async Task SaveCloudAsync()
    {
        await PostProfiles.SaveCloudAsync(new InventoryCloudSettings
        {
            DestinationId = cloudDestination.Text.Trim(), DiscoveryEndpoint = cloudEndpoint.Text.Trim(), ExpectedApiHost = cloudApiHost.Text.Trim(),
            CompanyPublicId = cloudCompany.Text.Trim(), CompanyTaxId = cloudTaxId.Text.Trim(), ApiKeyHeaderName = cloudHeader.Text.Trim(), ApiKeyPrefix = cloudPrefix.Text,
            AllowedDatabaseHosts = cloudHosts.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            DatabaseHostOverride = cloudHostOverride.Text.Trim(), SslCa = cloudSslCa.Text.Trim(), DatabasePort = uint.Parse(cloudPort.Text),
            CountWindowDays = int.Parse(cloudDays.Text), ClientVersion = cloudVersion.Text.Trim()
        }, cloudKey.Password);
        cloudKey.Clear(); status.Text = "Ligação cloud gravada.";
    }

    private async Task ReadConfigurationAsync()
    {
        var list = await Session.ReadConfigurationAsync((string)area.SelectedItem);
        // Copies, as in ReadUsersAsync, so a later save compares with the row as read and not with
        // the edited grid row.
        configurationOriginals = list.ToDictionary(row => row.Id, row => row with { });
        configuration.ItemsSource = list.ToList();
    }

    private async Task OpenPermissionsAsync(int? profileId)
    {
        permissions = await Session.ReadPermissionsAsync(profileId);
        tree = new PermissionTree(permissions);
        profileName.Text = permissions.Profile.Name; profileDescription.Text = permissions.Profile.Description;
        // The tree view is rebuilt from the permission tree's root. Each item's Tag holds its
        // node, which ShowChoices reads back.
        groups.Items.Clear(); groups.Items.Add(Item(tree.Root));
        ShowChoices();

        // Recursive: each node becomes an item whose children are added in the same way, keeping
        // the node's expanded state.
        static TreeViewItem Item(PermissionTree.Node node)
        {
            var item = new TreeViewItem { Header = node.Label, Tag = node, IsExpanded = node.IsExpanded };
            foreach (var child in node.Children) item.Items.Add(Item(child));
            return item;
        }
    }

    /// <summary>The selected group's permissions, as check boxes that grant or revoke in the tree.</summary>
    private void ShowChoices()
    {
        choices.Items.Clear();
        if (tree is null) return;
        // With no group selected, the node passed is null. What Filter then lists is decided by
        // PermissionTree.
        foreach (var choice in tree.Filter((groups.SelectedItem as TreeViewItem)?.Tag as PermissionTree.Node, permissionFilter.Text))
        {
            var box = new CheckBox { Content = choice.Breadcrumb + " › " + choice.Label, IsChecked = choice.Granted };
            // Writes straight into the tree node, so Gravar perfil picks up the change through
            // GrantedKeys without any other bookkeeping.
            box.Click += (_, _) => choice.Granted = box.IsChecked == true;
            choices.Items.Add(box);
        }
    }

    private async Task ImportLicenseAsync()
    {
        var dialog = new OpenFileDialog { Filter = "Licença|*.*" };
        // Cancelling the dialog ends the job without touching the status line.
        if (dialog.ShowDialog(this) != true) return;
        var license = await LocalLicense.ReadAsync(dialog.FileName);
        await Session.ImportLicensesAsync([license]);
        status.Text = $"Licença importada: {license.ClientName}, válida até {license.LicenseEndDate:d}.";
    }

    private async Task PairAsync()
    {
        // The company name, tax number and third value come from the signed-in company and start
        // the pairing with the portal.
        var (company, tax, idSol) = await Session.LicenseIdentityAsync();
        var portal = MyZenvitorPairing.FromSettings();
        var request = await portal.StartAsync(company, tax, idSol, CancellationToken.None);
        var window = new MyZenvitorWindow(this, portal, request, tax, Session);
        // The window is modal. Its Imported flag, read after it closes, decides which message
        // appears.
        window.ShowDialog();
        status.Text = window.Imported ? "Licenças do MyZenvitor importadas." : "A autorização no MyZenvitor não foi concluída.";
    }

    private async Task ReadPostsAsync()
    {
        companies = await PostProfiles.ReadAsync();
        // An anonymous projection that shows only the columns listed here. Removal works through
        // the index back into companies.
        posts.ItemsSource = companies.Select(company => new { company.Id, Nome = company.DisplayName, company.Profile.Host, company.Profile.Port,
            company.Profile.Database, company.Profile.User, Edita = company.Profile.AllowEntityEditing }).ToList();
    }

    /// <summary>Installed products (registry and folders, Windows) with the catalogue's package for each.</summary>
    private async Task ReadProductsAsync()
    {
        var catalogue = await ProductUpdates.FetchAsync(CancellationToken.None);
        installed = ProductUpdates.Detect(ErpRoot);
        // Each product gets the catalogue package with its slug, and a product without a slug gets
        // none.
        foreach (var product in installed) product.Package = product.Slug is not null ? catalogue.GetValueOrDefault(product.Slug) : null;
        products.ItemsSource = installed.Select(product => new { Produto = product.Name, Pasta = product.Directory, Versão = product.VersionText,
            Catálogo = product.Package?.version, Estado = product.Availability(false) }).ToList();
    }

    private async Task ExportSaftAsync()
    {
        var options = new Options
        {
            UnitId = Convert.ToInt32(units.SelectedValue ?? 0), WarehouseId = int.TryParse(warehouseId.Text, out var id) ? id : null,
            Start = start.SelectedDate ?? DateTime.MinValue, End = end.SelectedDate ?? DateTime.MinValue, Mode = (string)mode.SelectedItem, Exported = (string)exported.SelectedItem
        };
        var snapshot = await MySqlReader.LoadAsync(Session, options);
        // The suggested file name joins the company tax number and the period as yyyyMMdd start
        // and end.
        var dialog = new SaveFileDialog { Filter = "SAF-T (AO)|*.xml", FileName = $"SAFT_AO_{snapshot.Company.TaxId}_{options.Start:yyyyMMdd}_{options.End:yyyyMMdd}.xml" };
        if (dialog.ShowDialog(this) != true) return;
        XmlExport.Build(snapshot).Save(dialog.FileName);
        // Any notices from the read are appended after the count of exported documents.
        status.Text = $"{snapshot.Documents.Count} documentos exportados. " + string.Join(" ", snapshot.Notices);
    }

    private Button Do(string text, Func<Task> job)
    {
        var button = new Button { Content = text, Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), VerticalAlignment = VerticalAlignment.Bottom };
        button.Click += async (_, _) =>
        {
            // Disabling the button prevents a second click from starting the same job while it
            // runs. Clearing the status drops the previous message.
            button.IsEnabled = false; status.Text = "";
            try { await job(); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { status.Text = exception.Message; }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Throws "Seleccione uma linha." when nothing is selected, or when the selection is not of
    /// type T.
    /// </summary>
    private static T Selected<T>(DataGrid grid) where T : class =>
        grid.SelectedItem as T ?? throw new InvalidOperationException("Seleccione uma linha.");

    /// <summary>
    /// SelectedIndex is -1 when no row is selected.
    /// </summary>
    private static int Index(DataGrid grid) =>
        grid.SelectedIndex >= 0 ? grid.SelectedIndex : throw new InvalidOperationException("Seleccione uma linha.");

    private static DataGrid Grid() => new() { AutoGenerateColumns = true, CanUserAddRows = false, Margin = new Thickness(4) };

    private static StackPanel Field(string label, Control box)
    {
        // Sets a minimum width and a top margin on every control, so each field lines up under its
        // label.
        box.MinWidth = 120; box.Margin = new Thickness(0, 2, 0, 0);
        var field = new StackPanel { Margin = new Thickness(4) };
        field.Children.Add(new TextBlock { Text = label }); field.Children.Add(box);
        return field;
    }

    private static WrapPanel Row(params UIElement[] items)
    {
        var row = new WrapPanel { Margin = new Thickness(4) };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    private static TabItem Tab(string header, UIElement? body, params UIElement[] rows)
    {
        var panel = new DockPanel();
        // Rows are docked at the top in order, and the body, added last, fills the rest. A null
        // body leaves the tab with only its rows.
        foreach (var row in rows) { DockPanel.SetDock(row, Dock.Top); panel.Children.Add(row); }
        if (body is not null) panel.Children.Add(body);
        return new TabItem { Header = header, Content = panel };
    }
}
