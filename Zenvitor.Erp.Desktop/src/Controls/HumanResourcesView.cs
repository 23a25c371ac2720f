/*
 * Hosts the human resources workspace as a WPF control. On first load it asks the service for the
 * operator's access profile, builds only the tabs that profile allows, and registers each tab with
 * a loader. Later refreshes reload the employee list and then only the selected tab. All loading
 * goes through Run, which allows one operation at a time, locks the tabs and month picker, and
 * turns failures into a status line. A calendar tab can be moved into a full-size overlay.
 * Successful saves, moves, deletes and imports clear the cached payroll draft. Dispose cancels the
 * shared token and disposes the calendars.
 */
using Zenvitor.Erp.Application.Operations;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Collections.Generic;

namespace Zenvitor.Erp.Desktop.Controls;

/// <summary>
/// Pessoal, assiduidade, férias, ajustes e preparação de pagamento numa única
/// área de trabalho. Todas as regras continuam na camada de aplicação; a interface
/// apenas agrupa formulários previamente guiados e nunca oferece edição livre.
/// </summary>
internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private readonly IHumanResourcesService _service;
    /// <summary>
    /// Every service call receives this token. Dispose cancels it, and Run and Editor then ignore
    /// the resulting cancellation without showing a message.
    /// </summary>
    private readonly CancellationTokenSource _lifetime=new(); private readonly CancellationToken _token;
    /// <summary>
    /// The expanded-calendar host shares a grid cell with the tabs, so it covers them when visible.
    /// </summary>
    private readonly TabControl _tabs; private readonly ContentControl _expandedCalendarHost; private readonly DockPanel _root;
    /// <summary>
    /// Remembers which tab gave up its calendar to the host, so collapsing can return the calendar
    /// to that tab.
    /// </summary>
    private readonly Grid _header; private TabItem? _expandedCalendarTab;
    private readonly TextBlock _status; private readonly DatePicker _month;
    /// <summary>
    /// Maps each tab to its read function; ReadSelectedAsync looks up the selected tab here.
    /// </summary>
    private readonly Dictionary<TabItem,Func<Task>>_loaders=new();
    /// <summary>
    /// Kept so that IsBusy can include calendar work and Dispose can reach every calendar.
    /// </summary>
    private readonly List<HrAnnualCalendarView>_calendars=new();
    /// <summary>
    /// _access stays null until a refresh gets a usable profile, and tabs are built only at that
    /// moment. _draft and _period are cleared whenever the month or the stored data changes.
    /// </summary>
    private IReadOnlyList<HrEmployee>_employees=Array.Empty<HrEmployee>(); private HrAccess? _access; private HrPayrollDraft? _draft; private HrPayrollPeriod? _period;
    // Built with the employee and payroll tabs; the handlers read the selection and run kind here.
    private DataGrid _employeeGrid=null!,PayrollGrid=null!; private ComboBox Kinds=null!; private TextBlock Headline=null!;
    /// <summary>
    /// Also reports busy while any calendar is loading, so Run, tab switching and expansion all
    /// wait for it.
    /// </summary>
    private bool _disposed,_busy; public bool IsBusy{get=>_busy||_calendars.Any(calendar=>calendar.IsBusy);private set=>_busy=value;}
    /// <summary>
    /// An empty picker throws HrException, which Run or the calling form shows as an ordinary
    /// message.
    /// </summary>
    private DateOnly Month{get=>PayrollCalculation.MonthOf(DateOnly.FromDateTime(_month.SelectedDate ?? throw new HrException("Seleccione uma data no mês de referência.")));}
    private Window Owner=>Window.GetWindow(this)!;

    public HumanResourcesView(IHumanResourcesService service)
    {
        _service=service;_token=_lifetime.Token; OperationsUi.Style(this);Background=OperationsUi.Brush("#F3F6FA");
        _tabs=new TabControl(); _expandedCalendarHost=new ContentControl{Visibility=Visibility.Collapsed}; _status=OperationsUi.Text("",13);
        _month=new DatePicker{Width=134,SelectedDate=PayrollCalculation.Today.ToDateTime(TimeOnly.MinValue)};
        _root=new DockPanel{Margin=new(20,16,20,12)}; _header=new Grid{Margin=new(0,0,0,12)}; _header.ColumnDefinitions.Add(new ColumnDefinition()); _header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var title=OperationsUi.Text("Recursos Humanos",27);title.FontWeight=FontWeights.SemiBold;_header.Children.Add(title);
        var refresh=new WrapPanel{VerticalAlignment=VerticalAlignment.Center};var monthLabel=OperationsUi.Text("Mês de referência",13);monthLabel.Margin=new(0,0,8,0);refresh.Children.Add(monthLabel);
        _month.Margin=new(0,0,8,0);_month.ToolTip="Escolha qualquer dia do mês que pretende consultar.";refresh.Children.Add(_month);refresh.Children.Add(OperationsUi.Button(this,"Actualizar",async()=>await RefreshAsync()));
        Grid.SetColumn(refresh,1);_header.Children.Add(refresh);DockPanel.SetDock(_header,Dock.Top);_root.Children.Add(_header);_status.Margin=new(0,8,0,0);DockPanel.SetDock(_status,Dock.Bottom);_root.Children.Add(_status);
        // The tabs and the host are added to the same cell, so the later child, the host, draws
        // over the tabs.
        var layout=new Grid(); layout.Children.Add(_tabs); layout.Children.Add(_expandedCalendarHost); _root.Children.Add(layout);Content=_root;
        // SelectionChanged also bubbles up from grids and combo boxes inside the tabs. The
        // OriginalSource check reacts only to real tab switches.
        _tabs.SelectionChanged+=async(_,e)=>{if(ReferenceEquals(e.OriginalSource,_tabs)&&!IsBusy)await LoadSelectedAsync();};
        // Changing the month throws away the month-bound draft and period. The data is reloaded
        // only after access exists; before that, the Loaded handler performs the first load.
        _month.SelectedDateChanged+=async(_,_)=>{_draft=null;_period=null;if(_access is not null)await RefreshAsync();};
        // Loaded can fire again when the control is re-attached. Only a refresh with no access yet
        // retries, for example after a failed first attempt.
        Loaded+=async(_,_)=>{if(_access is null)await RefreshAsync();};
    }

    /// <summary>
    /// Builds one annual calendar for vacations or adjustments. Its callbacks load a year and open
    /// a editor for a new one-day record on an empty date, after refreshing the employee list. They
    /// also open the editor for an existing record, and move or delete through the service using
    /// the item's version. Move and delete also drop the payroll draft.
    /// </summary>
    private void BuildCalendarTab(HrAccess access,HrCalendarKind kind)
    {
        // The calendar starts on the year of the reference month as it is when the tab is built.
        var calendar=new HrAnnualCalendarView(Month.Year,year=>_service.GetYearCalendarAsync(year,kind,_token),
            async date=>{_employees=await _service.ListAsync<HrEmployee>(token:_token);if(kind==HrCalendarKind.Vacation)EditVacation(new HrVacation(0,date,date,HrVacationStatus.Planned,""));else await EditAdjustment(new HrAdjustment(0,date,0,decimal.One,decimal.Zero,"",false));},
            async item=>{if(item.Record is HrVacation vacation)EditVacation(vacation);else await EditAdjustment((HrAdjustment)item.Record);},
            async(item,target)=>{await _service.MoveCalendarEventAsync(kind,item.Id,item.Version,target,_token);_draft=null;},
            async item=>{await _service.DeleteCalendarEventAsync(kind,item.Id,item.Version,_token);_draft=null;},
            message=>Confirm(Owner,message));
        _calendars.Add(calendar);
        // Expansion requests come back here, so only the view changes the layout.
        calendar.ExpandRequested+=expanded=>SetCalendarExpanded(calendar,expanded);
        Tab(kind==HrCalendarKind.Vacation?"Mapa de férias":"Alterações mensais",calendar,calendar.ReloadAsync);
    }

    private void SetCalendarExpanded(HrAnnualCalendarView calendar,bool expanded)
    {
        if(IsBusy||_disposed)return;
        if(expanded)
        {
            // Expands only the calendar in the selected tab, and only when no other calendar is
            // expanded.
            if(_expandedCalendarTab is not null||_tabs.SelectedItem is not TabItem tab||!ReferenceEquals(tab.Content,calendar))return;
            // The tab content is cleared before the calendar goes into the host, because a WPF
            // element can have only one parent.
            _expandedCalendarTab=tab;tab.Content=null;_expandedCalendarHost.Content=calendar;
        }
        else
        {
            // Collapses only when this same calendar is the one in the host.
            if(_expandedCalendarTab is not {} tab||!ReferenceEquals(_expandedCalendarHost.Content,calendar))return;
            _expandedCalendarHost.Content=null;tab.Content=calendar;_expandedCalendarTab=null;
        }
        _tabs.Visibility=_header.Visibility=_status.Visibility=expanded?Visibility.Collapsed:Visibility.Visible;
        _expandedCalendarHost.Visibility=expanded?Visibility.Visible:Visibility.Collapsed;
        // Expanded mode hides the header and status and shrinks the outer margin, giving the
        // calendar the most space.
        _root.Margin=expanded?new(8,2,8,6):new(20,16,20,12);
        calendar.SetExpanded(expanded);
    }

    public Task RefreshAsync()=>Run(async()=>
    {
        // Access is stored only after the check passes. A profile with no human resources area
        // throws, and the next refresh asks again.
        if(_access is null){var access=await _service.GetAccessAsync(_token);if(!access.Employees&&!access.Time&&!access.Settings&&!access.Payroll&&!access.Payments)throw new HrException("O perfil do operador não tem acesso a Recursos Humanos.");_access=access;BuildTabs(access);}
        await ReloadDataAsync();
    });

    private async Task ReloadDataAsync()
    {
        var access=_access;
        // Settings-only profiles never list employees; they get an empty array instead.
        _employees=access is not null&&(access.Employees||access.Time||access.Payroll||access.Payments)
            ? await _service.ListAsync<HrEmployee>(token:_token)
            : Array.Empty<HrEmployee>();
        // This calls ReadSelectedAsync directly, not LoadSelectedAsync. Run is already busy at
        // this point and would return at once.
        await ReadSelectedAsync();
    }

    private void BuildTabs(HrAccess access)
    {
        // Tab order follows these checks. Employee access adds two tabs and time access adds
        // three.
        if(access.Employees){BuildEmployeeTab(access);BuildContractsTab(access);}
        if(access.Time){BuildAttendanceTab(access);BuildVacationTab(access);BuildAdjustmentsTab(access);}
        if(access.Settings)BuildSettingsTab(access);
        if(access.Payroll||access.Payments)BuildPayrollTab(access);
    }
    private Task LoadSelectedAsync()=>Run(ReadSelectedAsync);
    /// <summary>
    /// Tabs without a registered loader, or no selection at all, finish immediately.
    /// </summary>
    private Task ReadSelectedAsync()=>_tabs.SelectedItem is TabItem tab&&_loaders.TryGetValue(tab,out var load)?load():Task.CompletedTask;

    private async Task Run(Func<Task>action)
    {
        // A second call while busy or disposed is silently dropped, not queued.
        if(IsBusy||_disposed)return;IsBusy=true;_tabs.IsEnabled=_month.IsEnabled=_expandedCalendarHost.IsEnabled=false;Status("A carregar…");
        // The loading text is cleared only if the action did not write its own status message.
        try{await action();if(_status.Text=="A carregar…")Status("");}
        catch(OperationCanceledException)when(_token.IsCancellationRequested){}
        catch(Exception e){var message=e is HrException or HotelOperationException;Status(message?e.Message:"A operação de RH falhou. Confirme a ligação e actualize os dados.",true);}
        finally{IsBusy=false;_tabs.IsEnabled=_month.IsEnabled=_expandedCalendarHost.IsEnabled=true;}
    }
    private void Status(string message,bool error=false){_status.Text=message;_status.Foreground=OperationsUi.Brush(error?"#9D1C32":"#405C70");}

    /// <summary>
    /// Action buttons dock at the top and the grid fills the rest of the pane.
    /// </summary>
    private (DockPanel root,WrapPanel actions,DataGrid grid) Pane(params (string,string,double)[]columns)
    {
        var root=new DockPanel{Margin=new(10)}; var actions=new WrapPanel{Margin=new(0,0,0,10)}; DockPanel.SetDock(actions,Dock.Top); root.Children.Add(actions);
        var grid=CreateGrid(columns); root.Children.Add(grid);return(root,actions,grid);
    }
    /// <summary>
    /// Each tuple gives the header, the binding path and the width of one read-only column.
    /// </summary>
    private DataGrid CreateGrid(params(string,string,double)[]columns)
    {
        var grid=OperationsUi.Grid(this);grid.IsReadOnly=true;grid.SelectionMode=DataGridSelectionMode.Single;
        foreach(var column in columns)OperationsUi.Column(grid,column.Item1,column.Item2,width:column.Item3,readOnly:true);
        return grid;
    }
    private void Tab(string label,UIElement body,Func<Task>read)
    {
        var tab=new TabItem{Header=label,Content=body};
        _loaders.Add(tab,read);_tabs.Items.Add(tab);
    }
    private void Action(WrapPanel actions,string label,Action action,bool enabled=true,bool primary=false,ShortcutAction shortcut=ShortcutAction.None){var b=DesktopShortcuts.WithShortcut(OperationsUi.Button(this,label,action,primary),shortcut);b.Margin=new(0,0,7,5);b.IsEnabled=enabled;actions.Children.Add(b);}
    /// <summary>
    /// With no selection this throws HrException carrying the caller's prompt, which is shown like
    /// any other rule message.
    /// </summary>
    private static T Selected<T>(DataGrid grid,string message)where T:class=>grid.SelectedItem as T??throw new HrException(message);
    /// <summary>
    /// An employee missing from the cache is shown by id, for example 42 becomes "#42".
    /// </summary>
    private string EmployeeName(long id)=>_employees.FirstOrDefault(item=>item.Id==id)?.Name??$"#{id}";
    private IEnumerable<HrEmployee> EmployeeChoices()=>_employees.OrderBy(item=>item.Name);
    private static string Money(decimal value)=>value.ToString("N2",OperationsUi.Culture);
    private static DateOnly? OptionalDate(DatePicker control)=>control.SelectedDate is{}date?DateOnly.FromDateTime(date):null;
    private static DateTime? PickerDate(DateOnly? date)=>date?.ToDateTime(TimeOnly.MinValue);
    private static string DateText(DateOnly? date)=>date?.ToString("dd/MM/yyyy",OperationsUi.Culture)??"";
    /// <summary>
    /// Leading and trailing spaces are trimmed. A sign and the culture's decimal separator are
    /// accepted, but thousands separators and exponents are rejected.
    /// </summary>
    private static decimal Number(string text,string field)=>decimal.TryParse(text.Trim(),System.Globalization.NumberStyles.AllowLeadingSign|System.Globalization.NumberStyles.AllowDecimalPoint,OperationsUi.Culture,out var value)?value:throw new HrException("Indique um número válido em "+field+".");

    private bool Editor<T>(HotelForm form,Func<T>capture,Func<T,CancellationToken,Task>save=null)where T:HrRecord
    {
        // capture runs when the form is submitted, and save defaults to the generic SaveAsync. An
        // HrException keeps the form open with its message, and other failures show a generic
        // message. The draft is cleared only if saved is true by the time Submit returns.
        T value=default!;bool saved=false;form.Submit(()=>value=capture(),async error=>{try{if(save is null)await _service.SaveAsync(value,_token);else await save(value,_token);saved=true;return true;}catch(HrException e){error(e.Message);return false;}catch(OperationCanceledException)when(_token.IsCancellationRequested){return false;}catch{error("Não foi possível guardar o registo de RH.");return false;}});if(saved)_draft=null;return saved;
    }
    /// <summary>
    /// The default answer is No, so dismissing the dialog never confirms.
    /// </summary>
    private static bool Confirm(Window owner,string message)=>ZenvitorMessageBox.Show(owner,message,"Recursos Humanos",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)==MessageBoxResult.Yes;
    /// <summary>
    /// Repeated calls do nothing. Calendars are disposed before the shared token is cancelled.
    /// </summary>
    public void Dispose(){if(_disposed)return;_disposed=true;foreach(var calendar in _calendars)calendar.Dispose();_lifetime.Cancel();_lifetime.Dispose();}

    /// <summary>
    /// Returns the tab and its loader instead of registering them, so the caller decides where the
    /// tab goes. The year combo box reloads the tables through FiscalPolicyTab. Editing commands
    /// are enabled only with EditSettings, and the edit button turns into a read-only "Consultar".
    /// </summary>
    private (TabItem Tab,Func<Task> Read) FiscalSettingsTab(HrAccess access)
    {
        var body=Pane(("País","Country",70),("Ano","Year",70),("Grupo","Group",70),("Vigência","EffectiveFrom",110),
            ("INSS trabalhador (%)","EmployeeInssPercent",152),("INSS empresa (%)","EmployerInssPercent",147),("Fonte da tabela","Reference",260));
        var commands=body.actions;var grid=body.grid;var yearLabel=OperationsUi.Text("Ano",13);yearLabel.Margin=new(0,0,6,5);commands.Children.Add(yearLabel);
        var years=new ComboBox{Width=95,MinHeight=34,Margin=new(0,0,12,5)};
        AutomationProperties.SetName(years,"Ano das tabelas de IRT");commands.Children.Add(years);
        // The year, list and commands are kept by FiscalPolicyTab and FiscalPolicyCommands; the
        // tab loader reads the tables from the service.
        var tab=new FiscalPolicyTab{years=years,grid=grid,view=this,access=access,policies=Array.Empty<HrFiscalPolicy>()};
        var fiscal=new FiscalPolicyCommands{view=this,selectedYear=tab.SelectedYear,reload=tab.ReloadAsync,grid=grid,access=access,years=years};
        years.SelectionChanged+=tab.OnYearChanged;
        Action(commands,"Adicionar",fiscal.NewPolicy,access.EditSettings,primary:true);
        Action(commands,access.EditSettings?"Editar":"Consultar",fiscal.EditPolicy,true);
        Action(commands,"Copiar ano anterior",fiscal.CopyFiscalPolicies,access.EditSettings);
        Action(commands,"Importar da AGT",fiscal.ImportAgtFiscalPolicy,access.EditSettings);
        Action(commands,"Importar tabela de IRT",fiscal.ImportFiscalPolicies,access.EditSettings,shortcut:ShortcutAction.None);
        Action(commands,"Guardar modelo CSV",fiscal.DownloadFiscalPolicyTemplate,access.EditSettings,shortcut:ShortcutAction.None);
        return (new TabItem{Header="IRT e INSS",Content=body.root},tab.ReloadAsync);
    }

    private async Task ImportAgtFiscalPolicyAsync(int selectedYear,Action<int>selectYear,Func<Task> reload)
    {
        var form=new HotelForm(Owner,"Importar tabela de IRT da AGT");
        var yearInput=form.Input("Ano",selectedYear,4,false);
        var source=form.Input("PDF oficial (opcional)","",2048,false);
        form.Row("Publicação",OperationsUi.Text("O ERP consulta o Portal do Contribuinte pelo ano indicado. Se precisar, indique a ligação HTTPS do diploma publicado.",13));
        var import=new FiscalPolicyImport{year=selectedYear,yearInput=yearInput,view=this,source=source,form=form};
        form.Submit(import.ValidateYear,import.ImportAsync,"Consultar AGT");
        // The year is read back after Submit, because the import object may change it during
        // validation.
        int year=import.year;
        // The tag is set only when the official table was read. Closing the form otherwise leaves
        // everything unchanged.
        if(form.Tag is not HrFiscalPolicy table)return;
        // The first call with false yields a report for preview. Only if PreviewFiscalPolicies
        // accepts it is the same table imported again with true.
        var report=await _service.ImportFiscalPoliciesAsync([table],false,_token);
        if(!PreviewFiscalPolicies(report))return;
        await _service.ImportFiscalPoliciesAsync([table],true,_token);
        // After committing, the data is reloaded before the year is selected, so the imported year
        // can be chosen in the list.
        _draft=null;await reload();selectYear(year);
        Status("Tabela oficial de IRT de Angola importada para "+year+", Grupo A.");
    }
}
