/*
 * Shows and edits one treasury rubric and its twelve monthly budget amounts for a chosen year,
 * through IFinancialRubricService. The Loaded event runs LoadAsync, which fetches the permission
 * catalog and then the rubric snapshot. ApplyIdentity and ApplyBudget then write those values into
 * the controls while the _populating flag mutes the change handlers. User edits go through
 * IdentityChanged and BudgetChanged, which set dirty flags, and UpdateState then recomputes every
 * read-only and enabled flag. LoadBudgetAsync swaps only the budget year. SaveCurrentAsync keeps a
 * failed or unconfirmed save in _pending so it can be resent unchanged. Revision counters and
 * cancellation tokens make late responses from superseded requests do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Desktop.ViewModels;
namespace Zenvitor.Erp.Desktop.Controls;
/// <summary>
/// Owns its cancellation sources, so callers must call Dispose to cancel outstanding service calls
/// and detach subscribers.
/// </summary>
public sealed class RubricDetailView : UserControl, IDisposable{
 private readonly IFinancialRubricService _service;
 /// <summary>
 /// Optional yes/no prompt; when null, Confirm falls back to a modal message box.
 /// </summary>
 private readonly Func<string,bool>? _confirm;
 /// <summary>
 /// _lifetime cancels every service call on Dispose; _budgetRequest is the year query in flight,
 /// cancelled when a newer one starts.
 /// </summary>
 private readonly CancellationTokenSource _lifetime=new(); private CancellationTokenSource? _budgetRequest;
 private readonly TextBox _code,_name,_year;private readonly ComboBox _type,_family,_subfamily;private readonly CheckBox _discontinued;
 private readonly DataGrid _budgetGrid;private readonly TextBlock _heroName,_heroCode,_heroFamily,_heroState,_heroYear,_heroTotal,_budgetState,_budgetTotal,_warnings,_status;
 private readonly Button _new,_save,_edit,_cancel,_refresh,_loadYear,_search,_close;
 private readonly Grid _cards;private readonly Border _identityCard,_budgetCard;
 private readonly ObservableCollection<BudgetMonth> _months=[];
 /// <summary>
 /// _operation is stamped as OperationId on the values sent to the service; it is replaced after
 /// each load, edit start, cancel, year change and successful save, but a retried pending save
 /// keeps the id it was first sent with.
 /// </summary>
 private FinancialRubricCatalog _catalog=new();private FinancialRubricSnapshot? _snapshot;private FinancialRubricBudgetSnapshot _budget=EmptyBudget(DateTime.Today.Year);private Guid _operation=Guid.NewGuid();
 /// <summary>
 /// Set before a save is awaited and kept when the outcome is unknown or needs reconciliation;
 /// while set, editing, refresh and year changes are blocked and Save resends this exact tuple.
 /// </summary>
 private (FinancialRubricValues Values,FinancialRubricBudgetValues? Budget,FinancialRubricSnapshot? Cancellation)? _pending;
 /// <summary>
 /// _populating is raised while code writes into controls so their change events are not taken as
 /// user edits; _yearDirty means the year box no longer matches the loaded budget year.
 /// </summary>
 private bool _permissionsAvailable,_editing,_loading,_loaded,_saving,_disposed,_populating,_masterDirty,_budgetDirty,_yearDirty;
 /// <summary>
 /// Each load increments its counter and compares it after every await, so only the newest request
 /// may apply results; Dispose also increments both.
 /// </summary>
 private int _revision,_budgetRevision;
 public int? RubricId{get;private set;}public bool IsSaving=>_saving;public bool HasUnsavedChanges=>_masterDirty||_budgetDirty||_pending is not null;
 public event Action<int,string>? Saved;public event EventHandler? NewRequested,SearchRequested,CloseRequested;
 /// <summary>
 /// A new rubric needs only catalog create rights; an existing one needs both catalog and snapshot
 /// edit rights, and a missing snapshot means no identity editing.
 /// </summary>
 private bool CanEditIdentity=>!_disposed&&!_saving&&!_loading&&_pending is null&&_permissionsAvailable&&_service.CanEditFinancialRubrics&&_editing&&(RubricId.HasValue?_catalog.CanEdit&&(_snapshot?.CanEdit??false):_catalog.CanCreate);
 /// <summary>
 /// Budget editing is also blocked while the year box is unconfirmed or the year has ambiguous
 /// records; for an existing rubric the snapshot and the budget must both allow it.
 /// </summary>
 private bool CanEditBudget=>!_disposed&&!_saving&&!_loading&&_pending is null&&!_yearDirty&&_permissionsAvailable&&_service.CanEditFinancialRubrics&&_editing&&!_budget.IsAmbiguous&&(RubricId.HasValue?(_snapshot?.CanBudget??false)&&_budget.CanEdit:_catalog.CanCreate);
 public RubricDetailView(IFinancialRubricService service,int? id,Func<string,bool>? confirm=null){
 // The id must be null for a new rubric or positive for an existing one; zero or a negative value
 // throws. The pt-AO language drives the formatting inside bindings.
 _service=service??throw new ArgumentNullException(nameof(service));if(id is<=0)throw new ArgumentOutOfRangeException(nameof(id));RubricId=id;_confirm=confirm;OperationsUi.Style(this);Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("/Zenvitor.Erp.Desktop;component/Controls/DocumentEditorStyles.xaml",UriKind.Relative)});FontFamily=new("Segoe UI");FontSize=14;FontWeight=FontWeights.Normal;Background=OperationsUi.Brush("#F5F7FB");Language=XmlLanguage.GetLanguage("pt-AO");
 var sh=new Grid{Margin=new(20,16,20,14)};Content=sh;sh.RowDefinitions.Add(new(){Height=GridLength.Auto});sh.RowDefinitions.Add(new(){Height=GridLength.Auto});sh.RowDefinitions.Add(new(){Height=new(1,GridUnitType.Star)});sh.RowDefinitions.Add(new(){Height=GridLength.Auto});
 var hero=new Grid{};hero.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});hero.ColumnDefinitions.Add(new(){Width=GridLength.Auto});var heroText=new StackPanel{Margin=new(0,0,20,0)};heroText.Children.Add(OperationsUi.Text("RUBRICA DE TESOURARIA",11,OperationsUi.Brush("#AFC2CE")));_heroName=OperationsUi.Text(id is null?"Nova rubrica":"Ficha de rubrica",26,Brushes.White);_heroName.FontWeight=FontWeights.SemiBold;_heroName.TextTrimming=TextTrimming.CharacterEllipsis;heroText.Children.Add(_heroName);_heroCode=OperationsUi.Text("Código por indicar",13,OperationsUi.Brush("#D5E0E7"));_heroFamily=OperationsUi.Text("Classificação da rubrica",12,OperationsUi.Brush("#AFC2CE"));heroText.Children.Add(_heroCode);heroText.Children.Add(_heroFamily);hero.Children.Add(heroText);
 var heroMetrics=new StackPanel{MinWidth=190,VerticalAlignment=VerticalAlignment.Center};_heroState=OperationsUi.Text("Consulta",12,OperationsUi.Brush("#D5E0E7"));_heroState.TextAlignment=TextAlignment.Right;_heroYear=OperationsUi.Text("Orçamento · "+_budget.Year,12,OperationsUi.Brush("#AFC2CE"));_heroYear.TextAlignment=TextAlignment.Right;_heroTotal=OperationsUi.Text("—",25,Brushes.White);_heroTotal.TextAlignment=TextAlignment.Right;_heroTotal.FontWeight=FontWeights.SemiBold;heroMetrics.Children.Add(_heroState);heroMetrics.Children.Add(_heroYear);heroMetrics.Children.Add(_heroTotal);Grid.SetColumn(heroMetrics,1);hero.Children.Add(heroMetrics);sh.Children.Add(new Border{Background=OperationsUi.Brush("#06212D"),CornerRadius=new(10),Padding=new(21,17,21,17),Child=hero});
 var actions=new WrapPanel{Margin=new(0,12,0,8)};Grid.SetRow(actions,1);sh.Children.Add(actions);
 // Search and Close ignore clicks during a save, so the host cannot navigate away while the save
 // is unresolved.
 _new=DesktopShortcuts.WithShortcut(Button("Novo",RequestNew),ShortcutAction.New);_save=DesktopShortcuts.WithShortcut(Button("Guardar",async()=>await SaveCurrentAsync(),primary:true),ShortcutAction.Save);_edit=DesktopShortcuts.WithShortcut(Button("Alterar",BeginEdit),ShortcutAction.Edit);_cancel=DesktopShortcuts.WithShortcut(Button("Cancelar edição",CancelEdit),ShortcutAction.Cancel);_search=Button("Pesquisar",()=>{if(!_saving)SearchRequested?.Invoke(this,EventArgs.Empty);});_refresh=Button("Actualizar",async()=>await RequestRefreshAsync());_close=Button("Fechar",()=>{if(!_saving)CloseRequested?.Invoke(this,EventArgs.Empty);});
 foreach(var button in new[]{_new,_save,_edit,_cancel,_search,_refresh,_close})actions.Children.Add(button);
 _cards=new Grid();_cards.ColumnDefinitions.Add(new(){Width=new(0.82,GridUnitType.Star)});_cards.ColumnDefinitions.Add(new(){Width=new(1.18,GridUnitType.Star)});_cards.RowDefinitions.Add(new(){Height=GridLength.Auto});_cards.RowDefinitions.Add(new(){Height=GridLength.Auto});
 var cards=new ScrollViewer{Content=_cards,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};Grid.SetRow(cards,2);sh.Children.Add(cards);
 var identity=new StackPanel();identity.Children.Add(Heading("Identificação e classificação","Apenas os dados da rubrica financeira."));_code=Input("Código da rubrica",20);_name=Input("Nome da rubrica",200);_type=Combo("Tipo de rubrica");_family=Combo("Família da rubrica");_subfamily=Combo("Subfamília da rubrica");foreach(var (text,input) in new[]{("Código *",(FrameworkElement)_code),("Nome *",_name),("Tipo financeiro *",_type),("Família",_family),("Subfamília",_subfamily)})identity.Children.Add(Field(text,input));_discontinued=new CheckBox{Content="Descontinuada",IsThreeState=false,Margin=new(0,11,0,8)};AutomationProperties.SetName(_discontinued,"Rubrica descontinuada");identity.Children.Add(_discontinued);_identityCard=OperationsUi.Card(identity);_identityCard.Margin=new(0,0,16,0);_cards.Children.Add(_identityCard);
 var budget=new StackPanel();budget.Children.Add(Heading("Orçamento anual","Verbas mensais associadas ao código desta rubrica e ao ano."));var yearRow=new WrapPanel{Margin=new(0,1,0,9)};_year=Input("Ano do orçamento",4);_year.Width=105;_year.Text=_budget.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);_year.TextAlignment=TextAlignment.Right;yearRow.Children.Add(new StackPanel{Children={OperationsUi.Text("Ano",12),_year}});_loadYear=Button("Consultar ano",async()=>await LoadBudgetAsync());_loadYear.VerticalAlignment=VerticalAlignment.Bottom;_loadYear.Margin=new(12,0,0,0);yearRow.Children.Add(_loadYear);budget.Children.Add(yearRow);_budgetState=OperationsUi.Text("A consultar o orçamento…",12,OperationsUi.Brush("#526C82"));_budgetState.Margin=new(0,0,0,8);budget.Children.Add(_budgetState);
 // The grid starts read-only; UpdateState lifts that only when CanEditBudget holds. The first
 // column shows the month label and is never editable.
 _budgetGrid=OperationsUi.Grid(this);_budgetGrid.IsReadOnly=true;_budgetGrid.SelectionMode=DataGridSelectionMode.Single;_budgetGrid.CanUserSortColumns=false;_budgetGrid.CanUserReorderColumns=false;_budgetGrid.Height=422;_budgetGrid.ItemsSource=_months;AutomationProperties.SetName(_budgetGrid,"Orçamento mensal");OperationsUi.Column(_budgetGrid,"Mês",nameof(BudgetMonth.Label),false,true);
 _budgetGrid.Columns[0].Width=new(1,DataGridLengthUnitType.Star);
 var display=new FrameworkElementFactory(typeof(TextBlock));display.SetValue(TextBlock.TextAlignmentProperty,TextAlignment.Right);display.SetValue(TextBlock.PaddingProperty,new Thickness(10,4,10,4));display.SetBinding(TextBlock.TextProperty,new Binding(nameof(BudgetMonth.DisplayText)));display.SetBinding(ToolTipProperty,new Binding(nameof(BudgetMonth.DisplayText)));
 // The editor's Tag is what HandleKeyboardCommand checks before turning the keypad decimal key
 // into a comma. PropertyChanged updates push every keystroke into BudgetMonth.Text, so totals and
 // dirty state refresh while typing.
 var editor=new FrameworkElementFactory(typeof(TextBox));editor.SetValue(StyleProperty,FindResource("DocumentInput"));editor.SetValue(TextBox.TextAlignmentProperty,TextAlignment.Right);editor.SetValue(TagProperty,"BudgetMoney");editor.SetValue(TextBox.MaxLengthProperty,45);editor.SetBinding(TextBox.TextProperty,new Binding(nameof(BudgetMonth.Text)){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});_budgetGrid.Columns.Add(new DataGridTemplateColumn{Header="Verba orçamentada",Width=new(1,DataGridLengthUnitType.Star),CellTemplate=new DataTemplate{VisualTree=display},CellEditingTemplate=new DataTemplate{VisualTree=editor}});budget.Children.Add(_budgetGrid);
 var totals=new DockPanel{Margin=new(0,12,0,3)};_budgetTotal=OperationsUi.Text("—",22);_budgetTotal.FontWeight=FontWeights.SemiBold;_budgetTotal.TextAlignment=TextAlignment.Right;DockPanel.SetDock(_budgetTotal,Dock.Right);totals.Children.Add(_budgetTotal);totals.Children.Add(OperationsUi.Text("Total anual",14));budget.Children.Add(totals);budget.Children.Add(OperationsUi.Text("Vazios mantêm-se sem valor definido. Enter avança para o mês seguinte; o separador do teclado numérico introduz vírgula.",12,OperationsUi.Brush("#526C82")));
 _budgetCard=OperationsUi.Card(budget);Grid.SetColumn(_budgetCard,1);_cards.Children.Add(_budgetCard);
 var footer=new StackPanel{Margin=new(0,11,0,0)};_warnings=OperationsUi.Text("",12,OperationsUi.Brush("#946000"));_status=OperationsUi.Text("",12);footer.Children.Add(_warnings);footer.Children.Add(_status);Grid.SetRow(footer,3);sh.Children.Add(footer);
 // _family gets two handlers: IdentityChanged runs, then FamilyChanged rebuilds the subfamily
 // list; both return early while _populating is set.
 foreach(var input in new[]{_code,_name})input.TextChanged+=(_,_)=>IdentityChanged();foreach(var combo in new[]{_type,_family,_subfamily})combo.SelectionChanged+=(_,_)=>IdentityChanged();_family.SelectionChanged+=(_,_)=>FamilyChanged();_discontinued.Checked+=(_,_)=>IdentityChanged();_discontinued.Unchecked+=(_,_)=>IdentityChanged();_year.TextChanged+=(_,_)=>YearChanged();
 // A single click on an amount cell starts editing at once instead of needing a second click.
 // Clicks on the month column, or on a cell already in edit, pass through.
 _budgetGrid.PreviewMouseLeftButtonDown+=(_,e)=>{if(!CanEditBudget||e.OriginalSource is not DependencyObject source)return;var cell=Ancestor<DataGridCell>(source);if(cell?.Column?.DisplayIndex!=1||cell.IsEditing)return;_budgetGrid.CurrentCell=new(cell.DataContext,cell.Column);_budgetGrid.BeginEdit();};
 // Focus is deferred to Input priority because the editing TextBox is not yet templated or visible
 // here. The callback rechecks rights and the current row, so a fast move to another row does not
 // steal focus.
 _budgetGrid.PreparingCellForEdit+=(_,e)=>{var host=e.EditingElement;if(host is null)return;Dispatcher.BeginInvoke(new Action(()=>{if(!CanEditBudget||!host.IsVisible||!ReferenceEquals(_budgetGrid.CurrentCell.Item,e.Row.Item))return;host.ApplyTemplate();var box=Descendants(host).OfType<TextBox>().FirstOrDefault();if(box is null)return;box.Focus();box.SelectAll();}),DispatcherPriority.Input);};
 // _loaded is set only by a successful load, so a later Loaded event retries a failed first load
 // but does not reload a loaded one.
 SizeChanged+=(_,_)=>ArrangeCards();PreviewKeyDown+=HandleKeyboard;Loaded+=async(_,_)=>{if(!_loaded&&!_loading)await LoadAsync();};
 // Before LoadAsync completes, permissions are unavailable, so this first UpdateState leaves
 // everything read-only over an empty budget for the current year.
 ApplyBudget(_budget);UpdateState();}
 private Button Button(string text,Action action,bool primary=false){var b=OperationsUi.Button(this,text,action,primary);b.Style=(Style)FindResource("DocumentButton");b.Margin=new(0,0,8,6);AutomationProperties.SetName(b,text);return b;}
 private TextBox Input(string label,int length){var b=new TextBox{Style=(Style)FindResource("DocumentInput"),MaxLength=length,Margin=new(0,6,0,0)};AutomationProperties.SetName(b,label);return b;}
 private ComboBox Combo(string label){var b=new ComboBox{Style=(Style)FindResource("DocumentCombo"),DisplayMemberPath="Name",SelectedValuePath="Id",IsTextSearchEnabled=true,Margin=new(0,6,0,0)};AutomationProperties.SetName(b,label);return b;}
 private static StackPanel Heading(string title,string subtitle){var stack=new StackPanel{Margin=new(0,0,0,16)};var text=OperationsUi.Text(title,20);text.FontWeight=FontWeights.SemiBold;stack.Children.Add(text);stack.Children.Add(OperationsUi.Text(subtitle,12,OperationsUi.Brush("#526C82")));return stack;}
 private static StackPanel Field(string label,FrameworkElement input)=>new(){Margin=new(0,0,0,13),Children={OperationsUi.Text(label,12,OperationsUi.Brush("#526C82")),input}};
 /// <summary>
 /// Walks up the visual parents starting with source itself and returns the first T, or null at the
 /// root.
 /// </summary>
 private static T? Ancestor<T>(DependencyObject source) where T:DependencyObject{for(DependencyObject? current=source;current is not null;current=VisualTreeHelper.GetParent(current))if(current is T match)return match;return null;}
 /// <summary>
 /// Depth-first, pre-order enumeration that yields source first, then each child subtree in order.
 /// </summary>
 private static IEnumerable<DependencyObject> Descendants(DependencyObject source){yield return source;for(var index=0;index<VisualTreeHelper.GetChildrenCount(source);index++)foreach(var child in Descendants(VisualTreeHelper.GetChild(source,index)))yield return child;}
 private void ArrangeCards(){
  // Below 980 pixels wide, the budget card moves under the identity card in a single column, and
  // the identity card's right gap becomes a bottom gap.
  if(ActualWidth<980){_cards.ColumnDefinitions[0].Width=new(1,GridUnitType.Star);_cards.ColumnDefinitions[1].Width=new(0);Grid.SetColumn(_budgetCard,0);Grid.SetRow(_budgetCard,1);_identityCard.Margin=new(0,0,0,16);}
  else{_cards.ColumnDefinitions[0].Width=new(0.82,GridUnitType.Star);_cards.ColumnDefinitions[1].Width=new(1.18,GridUnitType.Star);Grid.SetColumn(_budgetCard,1);Grid.SetRow(_budgetCard,0);_identityCard.Margin=new(0,0,16,0);}
 }
 /// <summary>
 /// Twelve undefined months, not ambiguous and editable, so a new rubric can type a budget before
 /// it exists on the server.
 /// </summary>
 private static FinancialRubricBudgetSnapshot EmptyBudget(int year)=>new(year,new decimal?[12],false,0,""){CanEdit=true};
 public Task RequestRefreshAsync()=>LoadAsync();
 public async Task LoadAsync(){
  // A pending save blocks refresh because reloading would drop the tuple needed to retry it;
  // unsaved edits need confirmation.
  if(_disposed||_loading||_saving||_pending is not null)return;if(HasUnsavedChanges&&!Confirm("Actualizar a ficha e descartar as alterações ainda não guardadas?"))return;
  // Clearing _permissionsAvailable before the await locks all editing until the new catalog
  // arrives.
  var revision=++_revision;_loading=true;_permissionsAvailable=false;UpdateState();_status.Text="A consultar a rubrica e o orçamento…";
  // On failure the previously shown values stay and editing stays locked until a successful
  // refresh; service error messages arrive as InvalidOperationException and are shown as is. The
  // finally step resets _loading only for the current revision of a live view.
  try{
   var catalog=await _service.GetFinancialRubricCatalogAsync(_lifetime.Token);if(_disposed||revision!=_revision)return;
   // View permission is checked only for an existing rubric; a new one proceeds to the create
   // checks.
   if(RubricId.HasValue&&!catalog.CanView)throw new InvalidOperationException(String.IsNullOrWhiteSpace(catalog.PermissionMessage)?"Não há permissão para consultar esta rubrica.":catalog.PermissionMessage);
   // The snapshot is requested for the year already shown, so a refresh keeps the consulted year;
   // a null snapshot or one with a different id is reported as unavailable.
   FinancialRubricSnapshot? snapshot=null;if(RubricId is{}id){snapshot=await _service.GetFinancialRubricAsync(id,_budget.Year,_lifetime.Token);if(_disposed||revision!=_revision)return;if(snapshot is null||snapshot.Id!=id)throw new InvalidOperationException("A rubrica não está disponível nesta empresa.");}
   // A new rubric opens in edit mode and an existing one in read-only consultation. Without create
   // rights, a new rubric shows the catalog's permission message.
   _catalog=catalog;_permissionsAvailable=true;_snapshot=snapshot;_loaded=true;_operation=Guid.NewGuid();_editing=RubricId is null;ApplyIdentity(snapshot?.Values??new());ApplyBudget(snapshot?.Budget??EmptyBudget(_budget.Year));_masterDirty=false;_budgetDirty=false;_status.Text=RubricId is null?(catalog.CanCreate?"Nova rubrica. Preencha o código e a classificação; o orçamento é opcional.":catalog.PermissionMessage):"Rubrica em consulta. Escolha Alterar para editar os dados ou os meses permitidos.";
  }catch(OperationCanceledException)when(_disposed){}catch(Exception exception)when(exception is not OutOfMemoryException){if(!_disposed&&revision==_revision){_permissionsAvailable=false;_status.Text=exception is InvalidOperationException?exception.Message:"Não foi possível consultar. Os dados anteriores foram mantidos; actualize para tentar novamente.";}}finally{if(!_disposed&&revision==_revision){_loading=false;UpdateState();}}
 }
 /// <summary>
 /// Writes under _populating, so filling the controls neither marks the rubric dirty nor triggers
 /// FamilyChanged.
 /// </summary>
 private void ApplyIdentity(FinancialRubricValues values){_populating=true;try{_code.Text=values.Code;_name.Text=values.Name;Fill(_type,_catalog.Types,values.TypeId);Fill(_family,_catalog.Families,values.FamilyId);Fill(_subfamily,FilteredSubfamilies(values.FamilyId),values.SubfamilyId);_discontinued.IsChecked=values.IsDiscontinued;}finally{_populating=false;}UpdateHero();}
 /// <summary>
 /// Row 0 is always the not-indicated placeholder, so catalog rows with id 0 are dropped. A
 /// selected id missing from the catalog is appended as a labelled old reference, e.g. 17 becomes
 /// "Referência anterior · 17", so saving does not lose it; null selects row 0.
 /// </summary>
 private static void Fill(ComboBox combo,IReadOnlyList<FinancialRubricOption> catalog,int? selected){var rows=new List<FinancialRubricOption>{new(0,"— Não indicado —")};rows.AddRange(catalog.Where(row=>row.Id!=0));if(selected is {} id&&rows.All(row=>row.Id!=id))rows.Add(new(id,"Referência anterior · "+id.ToString(System.Globalization.CultureInfo.InvariantCulture)));combo.ItemsSource=rows;combo.SelectedValue=selected??0;}
 /// <summary>
 /// Maps the placeholder row and any non-int value to null.
 /// </summary>
 private static int? Choice(ComboBox combo)=>combo.SelectedValue is int id and not 0?id:null;
 /// <summary>
 /// Unlike Choice, keeps a stored 0: with the placeholder selected, an original 0 gives 0 and an
 /// original null gives null, while any other id is returned unchanged.
 /// </summary>
 private static int? PreservedChoice(ComboBox combo,int? original)=>combo.SelectedValue is not int id?null:id!=0?id:original==0?0:(int?)null;
 /// <summary>
 /// No family gives an empty list, leaving only the placeholder row in the subfamily combo.
 /// </summary>
 private IReadOnlyList<FinancialRubricOption> FilteredSubfamilies(int? family)=>family.HasValue?_catalog.Subfamilies.Where(row=>row.ParentId==family).ToArray():[];
 /// <summary>
 /// The previous subfamily survives only if it belongs to the new family; otherwise the selection
 /// resets to not indicated.
 /// </summary>
 private void FamilyChanged(){if(_populating||!CanEditIdentity)return;var rows=FilteredSubfamilies(Choice(_family));var previous=Choice(_subfamily);_populating=true;try{Fill(_subfamily,rows,rows.Any(row=>row.Id==previous)?previous:null);}finally{_populating=false;}IdentityChanged();}
 private void IdentityChanged(){if(_populating||!CanEditIdentity)return;_masterDirty=true;UpdateHero();UpdateState();}
 /// <summary>
 /// NumberStyles.None rejects signs, spaces and separators, so " 2024" also counts as dirty; a
 /// dirty year blocks month editing and saving until it is consulted or restored.
 /// </summary>
 private void YearChanged(){if(_populating||_disposed)return;_yearDirty=!Int32.TryParse(_year.Text,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var year)||year!=_budget.Year;UpdateState();if(_yearDirty)_status.Text="Consulte o ano indicado antes de alterar ou guardar as verbas mensais.";}
 /// <summary>
 /// Always builds exactly twelve rows; months beyond the snapshot's list become undefined.
 /// Replacing the rows clears both the budget and year dirty flags.
 /// </summary>
 private void ApplyBudget(FinancialRubricBudgetSnapshot budget){_budget=budget;_populating=true;try{_year.Text=budget.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);_months.Clear();for(var month=1;month<=12;month++)_months.Add(new BudgetMonth(this,month,budget.Months.Count>=month?budget.Months[month-1]:null));}finally{_populating=false;}_budgetDirty=false;_yearDirty=false;UpdateBudgetSummary();}
 public async Task LoadBudgetAsync(){
  // Unlike YearChanged, surrounding spaces are trimmed here before parsing.
  if(_disposed||_loading||_saving||_pending is not null)return;if(!Int32.TryParse(_year.Text.Trim(),System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var year)||year<1900||year>3000){_status.Text="Indique um ano entre 1900 e 3000.";return;}
  // Typing back the loaded year just clears the dirty flag without calling the service.
  if(year==_budget.Year){_yearDirty=false;UpdateState();return;}
  // Declining puts the loaded year back into the box, so the unsaved months stay consistent with
  // it.
  if(_budgetDirty&&!Confirm("Descartar apenas as alterações aos meses e consultar outro ano? Os dados da rubrica serão mantidos."))
  {RestoreYear();return;}
  // The new source is linked to _lifetime so Dispose also cancels it; this shares the _loading
  // flag with LoadAsync.
  _budgetRequest?.Cancel();var request=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);_budgetRequest=request;var revision=++_budgetRevision;_loading=true;UpdateState();_status.Text="A consultar o orçamento de "+year+"…";
  // On failure the year box reverts to the loaded year. Only the request still current clears
  // _budgetRequest and _loading in finally, and each request disposes its own source.
  try{
   // A rubric not yet saved has nothing on the server, so it gets an empty budget for the new
   // year.
   var budget=RubricId is{}id?await _service.GetFinancialRubricBudgetAsync(id,year,request.Token):EmptyBudget(year);
   if(_disposed||request.IsCancellationRequested||revision!=_budgetRevision)return;
   // A response for a different year is treated as unavailable rather than shown under the wrong
   // label.
   if(budget is null||budget.Year!=year)throw new InvalidOperationException("O orçamento deste ano não está disponível.");
   // Keeping the snapshot in step means CancelEdit and CanEditBudget refer to the newly consulted
   // year.
   if(_snapshot is not null)_snapshot=_snapshot with{Budget=budget,CanBudget=budget.CanEdit};
   ApplyBudget(budget);
   _operation=Guid.NewGuid();
   _status.Text="Orçamento de "+year+" consultado. Os dados da rubrica foram mantidos.";
  }catch(OperationCanceledException)when(request.IsCancellationRequested){}catch(Exception exception)when(exception is not OutOfMemoryException){if(!_disposed&&revision==_budgetRevision){_status.Text=exception is InvalidOperationException?exception.Message:"Não foi possível consultar o ano. O orçamento anterior foi mantido.";RestoreYear();}}finally{if(ReferenceEquals(_budgetRequest,request)){_budgetRequest=null;_loading=false;if(!_disposed)UpdateState();}request.Dispose();}
 }
 /// <summary>
 /// Writes under _populating so YearChanged does not re-mark the year as dirty.
 /// </summary>
 private void RestoreYear(){_populating=true;try{_year.Text=_budget.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);}finally{_populating=false;}_yearDirty=false;UpdateState();}
 /// <summary>
 /// Recomputed over all twelve months, so typing a month back to its original value clears the
 /// flag.
 /// </summary>
 private void BudgetChanged(){if(_populating||!CanEditBudget)return;_budgetDirty=_months.Any(row=>row.IsChanged);UpdateBudgetSummary();UpdateState();}
 /// <summary>
 /// An invalid month text makes Value throw ArgumentException; that is swallowed here and the
 /// totals show "—". Catalog and budget warnings are merged with blanks and exact duplicates
 /// removed.
 /// </summary>
 private void UpdateBudgetSummary(){decimal? total=null;try{total=FinancialRubricBudgetMath.Total(_months.Select(row=>row.Value()).ToArray());}catch(ArgumentException){}_heroYear.Text="Orçamento · "+_budget.Year;_heroTotal.Text=_budgetTotal.Text=Money(total);_heroTotal.ToolTip=_budgetTotal.ToolTip=total?.ToString("G29",OperationsUi.Culture)??"Existem meses sem valor definido.";_budgetState.Text=_budget.IsAmbiguous?"Existem vários registos neste ano. A edição dos meses está bloqueada.":_budgetDirty?"Verbas em edição para "+_budget.Year+".":_budget.Exists?"Orçamento registado para "+_budget.Year+".":"Sem orçamento registado para "+_budget.Year+". Os campos vazios não representam zero.";_warnings.Text=String.Join("\n",_catalog.Warnings.Concat(_budget.Warnings).Where(text=>!String.IsNullOrWhiteSpace(text)).Distinct(StringComparer.Ordinal));}
 /// <summary>
 /// Falls back to placeholder texts when the name, code or family is empty.
 /// </summary>
 private void UpdateHero(){_heroName.Text=String.IsNullOrWhiteSpace(_name.Text)?RubricId is null?"Nova rubrica":"Ficha de rubrica":_name.Text;_heroName.ToolTip=_heroName.Text;_heroCode.Text=String.IsNullOrWhiteSpace(_code.Text)?"Código por indicar":"Código · "+_code.Text;_heroFamily.Text=_family.SelectedItem is FinancialRubricOption family&&family.Id!=0?family.Name:"Família não indicada";_heroState.Text=_discontinued.IsChecked==true?"Descontinuada":_discontinued.IsChecked==false?"Activa":"Estado não indicado";}
 /// <summary>
 /// An existing rubric may enter edit mode when either its identity or its budget is editable; the
 /// capability checks then decide which controls open.
 /// </summary>
 public void BeginEdit(){if(_disposed||_saving||_loading||_pending is not null||!_permissionsAvailable||!_service.CanEditFinancialRubrics)return;if(RubricId is null?!_catalog.CanCreate:_snapshot is null||(!(_catalog.CanEdit&&_snapshot.CanEdit)&&!(_snapshot.CanBudget&&_budget.CanEdit)))return;_editing=true;_operation=Guid.NewGuid();UpdateState();_name.Focus();}
 /// <summary>
 /// Restores the last snapshot, or blanks for a new rubric, which stays in edit mode. The budget
 /// returns to the snapshot's year, or to an empty budget for the year shown.
 /// </summary>
 public void CancelEdit(){if(_disposed||_saving||_pending is not null)return;ApplyIdentity(_snapshot?.Values??new());ApplyBudget(_snapshot?.Budget??EmptyBudget(_budget.Year));_masterDirty=false;_budgetDirty=false;_editing=RubricId is null;_operation=Guid.NewGuid();UpdateState();_status.Text="Edição cancelada. Os dados guardados foram preservados.";}
 /// <summary>
 /// A pending tuple wins, so retries resend identical values. Without identity rights, an existing
 /// rubric sends its stored values with the current operation id, so a budget-only save ignores the
 /// locked fields.
 /// </summary>
 public FinancialRubricValues BuildValues()=>_pending?.Values??(RubricId is{}&&!CanEditIdentity&&_snapshot is not null?_snapshot.Values with{OperationId=_operation}:new(){OperationId=_operation,Code=_code.Text.Trim(),Name=_name.Text.Trim(),TypeId=PreservedChoice(_type,_snapshot?.Values.TypeId),FamilyId=PreservedChoice(_family,_snapshot?.Values.FamilyId),SubfamilyId=PreservedChoice(_subfamily,_snapshot?.Values.SubfamilyId),IsDiscontinued=_discontinued.IsChecked});
 /// <summary>
 /// A pending save may be retried even when no field is editable any more.
 /// </summary>
 public async Task SaveCurrentAsync(){if(_disposed||_saving||_loading||!_permissionsAvailable||!_service.CanEditFinancialRubrics||(_pending is null&&!CanEditIdentity&&!CanEditBudget))return;if(_yearDirty){_status.Text="Consulte o ano indicado ou reponha o ano carregado antes de guardar.";return;}
  FinancialRubricValues values;FinancialRubricBudgetValues? budget;
  // Open cell edits are committed first; a month that cannot be parsed throws ArgumentException
  // from Value and ends up in the status line. The budget is sent only when months changed.
  try{if(!_budgetGrid.CommitEdit(DataGridEditingUnit.Cell,true)||!_budgetGrid.CommitEdit(DataGridEditingUnit.Row,true))throw new ArgumentException("Conclua a edição do mês antes de guardar.");values=_pending?.Values??BuildValues();budget=_pending is{} pending?pending.Budget:(_budgetDirty?new FinancialRubricBudgetValues{Year=_budget.Year,Months=_months.Select(row=>row.Value()).ToArray()}:null);if(String.IsNullOrWhiteSpace(values.Code)||String.IsNullOrWhiteSpace(values.Name)||values.TypeId is null)throw new ArgumentException("Preencha o código, o nome e o tipo financeiro da rubrica.");}catch(ArgumentException exception){_status.Text=exception.Message;return;}
  // The snapshot from the first attempt is reused for every retry. _pending is set before the
  // await, so a thrown call leaves it in place for Repetir gravação.
  var cancellation=_pending?.Cancellation??_snapshot;_pending=(values,budget,cancellation);_saving=true;UpdateState();_status.Text="A guardar a rubrica…";int? savedId=null;
  // A null RubricId asks the service to create the rubric.
  try{var result=await _service.SaveFinancialRubricAsync(RubricId,cancellation,values,budget,_lifetime.Token);if(_disposed)return;
   // If the result has no snapshot, it is re-read; if that fails or returns another id, the view
   // locks editing until a refresh instead of showing stale data.
   if(result.Status==FinancialRubricSaveStatus.Saved&&result.Id is int id){RubricId=id;_pending=null;_editing=false;_masterDirty=false;_budgetDirty=false;_operation=Guid.NewGuid();var snapshot=result.Snapshot;if(snapshot is null){try{snapshot=await _service.GetFinancialRubricAsync(id,_budget.Year,_lifetime.Token);}catch(Exception reload)when(reload is not OutOfMemoryException){_snapshot=null;}}if(_disposed)return;if(snapshot is not null&&snapshot.Id==id){_snapshot=snapshot;ApplyIdentity(snapshot.Values);ApplyBudget(snapshot.Budget);}else{_snapshot=null;_permissionsAvailable=false;}savedId=id;}
   else{if(result.Status!=FinancialRubricSaveStatus.ReconciliationRequired){_pending=null;if(result.Status==FinancialRubricSaveStatus.NotAuthorized)_permissionsAvailable=false;}}
   // An unconfirmed outcome keeps _pending and its operation id, so repeating the save refers to
   // the same operation.
   _status.Text=result.Message;}catch(OperationCanceledException)when(_disposed){}catch(Exception exception)when(exception is not OutOfMemoryException){if(!_disposed)_status.Text="Não foi possível confirmar a gravação. Os dados foram mantidos; repita para recuperar o resultado da mesma operação.";}finally{_saving=false;if(!_disposed)UpdateState();}
  // Raised only after the state is settled and outside the try, so a subscriber's exception is not
  // reported as a save failure.
  if(!_disposed&&savedId is not null)Saved?.Invoke(savedId.Value,values.Code);
 }
 /// <summary>
 /// The code box stays read-only for any saved rubric, even in edit mode.
 /// </summary>
 private void UpdateState(){var identity=CanEditIdentity;_code.IsReadOnly=!identity||RubricId is not null;_name.IsReadOnly=!identity;_type.IsEnabled=_family.IsEnabled=_subfamily.IsEnabled=_discontinued.IsEnabled=identity;_budgetGrid.IsReadOnly=!CanEditBudget;_year.IsReadOnly=_saving||_loading||_pending is not null;_loadYear.IsEnabled=!_saving&&!_loading&&_pending is null&&_loaded;_new.IsEnabled=!_saving&&!_loading&&_permissionsAvailable&&_service.CanEditFinancialRubrics&&_catalog.CanCreate;_save.IsEnabled=!_saving&&!_loading&&_permissionsAvailable&&_service.CanEditFinancialRubrics&&(_pending is not null||CanEditIdentity||CanEditBudget);_save.Content=_pending is null?"Guardar":"Repetir gravação";_edit.IsEnabled=!_saving&&!_loading&&!_editing&&_pending is null&&_permissionsAvailable&&_service.CanEditFinancialRubrics&&((_snapshot?.CanEdit??false)&&_catalog.CanEdit||(_snapshot?.CanBudget??false)&&_budget.CanEdit);_cancel.IsEnabled=!_saving&&_pending is null&&_editing;_refresh.IsEnabled=!_saving&&!_loading&&_pending is null;_search.IsEnabled=_close.IsEnabled=!_saving;UpdateHero();}
 private bool Confirm(string message)=>_confirm?.Invoke(message)??ZenvitorMessageBox.Show(Window.GetWindow(this),message,"Ficha de rubrica",MessageBoxButton.YesNo,MessageBoxImage.None)==MessageBoxResult.Yes;
 private void RequestNew(){if(!_disposed&&_new.IsEnabled&&!_saving)NewRequested?.Invoke(this,EventArgs.Empty);}
 /// <summary>
 /// Always refuses while saving; otherwise asks only when something is unsaved, with a different
 /// question for an unconfirmed save.
 /// </summary>
 public bool ConfirmClose()=>_saving?false:(!HasUnsavedChanges||Confirm(_pending is null?"Existem alterações à rubrica ou aos meses por guardar. Fechar e descartá-las?":"Existe uma gravação sem confirmação. Fechar e consultar o estado da rubrica antes de repetir?"));
 /// <summary>
 /// Auto-repeated keys bound to a shortcut are ignored, so holding the save key does not resend.
 /// Alt combinations arrive as Key.System and are read from SystemKey.
 /// </summary>
 private void HandleKeyboard(object sender,KeyEventArgs e){if(e.Handled||_disposed||e.IsRepeat&&ShortcutPreferences.Current.Find(ShortcutKey.Read(e))!=ShortcutAction.None)return;e.Handled=HandleKeyboardCommand(e.Key==Key.System?e.SystemKey:e.Key,Keyboard.Modifiers,e.OriginalSource as IInputElement??Keyboard.FocusedElement);}
 /// <summary>
 /// Save works with its modifiers from any focus; every other command below requires no modifiers.
 /// </summary>
 internal bool HandleKeyboardCommand(Key key,ModifierKeys modifiers,IInputElement? focused){if(_disposed)return false;if(DesktopShortcuts.Matches(ShortcutAction.Save,key,modifiers)){_=SaveCurrentAsync();return true;}if(modifiers!=ModifierKeys.None)return false;
  // Escape first closes an open dropdown; in edit mode it is swallowed with a hint instead of
  // discarding the edits.
  var editingCombo=focused as ComboBox??(focused as DependencyObject is{} source?Ancestor<ComboBox>(source):null);if(key==Key.Escape){if(editingCombo is{IsDropDownOpen:true}){editingCombo.IsDropDownOpen=false;return true;}if(_editing){_status.Text="Os dados foram mantidos. Use Cancelar edição para repor a versão guardada.";return true;}return false;}
  // The numeric keypad decimal key types a comma in place of the selection, matching the comma
  // decimal expected by the month parser.
  if(key==Key.Decimal&&focused is TextBox text&&text.Tag is "BudgetMoney"&&CanEditBudget){text.SelectedText=",";text.CaretIndex=text.SelectionStart+text.SelectionLength;return true;}
  // Enter on a button is left to the button; Enter in the year box consults that year.
  if(key!=Key.Enter)return false;if(focused is System.Windows.Controls.Button)return false;if(ReferenceEquals(focused,_year)){_=LoadBudgetAsync();return true;}if(editingCombo is{IsDropDownOpen:true})editingCombo.IsDropDownOpen=false;var inGrid=ReferenceEquals(focused,_budgetGrid)||focused as DependencyObject is{} budgetFocus&&Ancestor<DataGrid>(budgetFocus)==_budgetGrid;
  // A failed commit keeps focus on the month. After month 12 there is no next row, so focus moves
  // to Save; otherwise the next month's amount opens for editing.
  if(inGrid&&CanEditBudget&&(_budgetGrid.CurrentItem??_budgetGrid.SelectedItem) is BudgetMonth current){if(!_budgetGrid.CommitEdit(DataGridEditingUnit.Cell,true)||!_budgetGrid.CommitEdit(DataGridEditingUnit.Row,true))return true;var next=_months.FirstOrDefault(row=>row.Month==current.Month+1);if(next is null){_save.Focus();return true;}_budgetGrid.SelectedItem=next;_budgetGrid.CurrentCell=new(next,_budgetGrid.Columns[1]);_budgetGrid.ScrollIntoView(next,_budgetGrid.Columns[1]);_budgetGrid.BeginEdit();return true;}
  // Outside the grid, Enter acts like Tab and is always marked as handled.
  if(focused is UIElement element)element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));return true;}
 /// <summary>
 /// Each row remembers its original value and formatted text, with at least two decimals. The year
 /// 2000 only supplies a valid date for the month name. Setting Text notifies the grid and the
 /// owner.
 /// </summary>
 internal sealed class BudgetMonth(RubricDetailView owner,int month,decimal? value):INotifyPropertyChanged{private readonly RubricDetailView _owner=owner;private readonly decimal? _original=value;private readonly string _initial=value?.ToString("0.00##########################",OperationsUi.Culture)??"";private string _text = value?.ToString("0.00##########################",OperationsUi.Culture)??"";public int Month{get;}=month;public string Label=>$"{Month:00} · {OperationsUi.Culture.TextInfo.ToTitleCase(new DateTime(2000,Month,1).ToString("MMMM",OperationsUi.Culture))}";public string Text{get=>_text;set{if(_text==value)return;_text=value??"";Changed();Changed(nameof(DisplayText));_owner.BudgetChanged();}}
  public string DisplayText=>String.IsNullOrWhiteSpace(Text)?"—":Text;
  /// <summary>
  /// When the text still equals the initial rendering, Value returns the original without parsing
  /// it again. IsChanged compares values, so "10,00" edited to "10,0" is unchanged, while
  /// unparsable text counts as changed.
  /// </summary>
  public bool IsChanged{get{if(Text==_initial)return false;try{return Value()!=_original;}catch(ArgumentException){return true;}}}public decimal? Value(){if(Text==_initial)return _original;if(String.IsNullOrWhiteSpace(Text))return null;return ArticleEditorNumbers.TryDecimal(Text,out var value)?value:throw new ArgumentException(Label+": indique uma verba válida, utilizando vírgula decimal.");}
  public event PropertyChangedEventHandler? PropertyChanged;private void Changed([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));}
 /// <summary>
 /// At least two decimals, with more only when present; for example 1500 shows as 1500,00 under a
 /// comma culture.
 /// </summary>
 private static string Money(decimal? value)=>value?.ToString("0.00##########################",OperationsUi.Culture)??"—";
 /// <summary>
 /// Idempotent; bumping both revisions makes any in-flight result drop out, and clearing the events
 /// detaches subscribers.
 /// </summary>
 public void Dispose(){if(_disposed)return;_disposed=true;_revision++;_budgetRevision++;_budgetRequest?.Cancel();_lifetime.Cancel();_lifetime.Dispose();Saved=null;NewRequested=SearchRequested=CloseRequested=null;}
}
