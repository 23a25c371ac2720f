/*
 * A WPF control that lists inventories from IInventoryService, searched on the service by the
 * search text and filtered locally by state. RefreshAsync loads rows only while the control is
 * visible and idle, and tags each load with a revision so a stale or post-dispose result is
 * dropped. ApplyFilter turns the cached rows into grid items, and UpdateState enables the buttons
 * from the loading flag, edit rights and the selection. Opening raises OpenRequested with an id,
 * or null for a new inventory.
 */
using System.Windows.Controls;
using Zenvitor.Erp.Application.Operations;
namespace Zenvitor.Erp.Desktop.Controls;
public partial class InventoryCatalogView : UserControl,IDisposable
{
 private readonly IInventoryService _service;private readonly CancellationTokenSource _lifetime=new();private bool _ready,_loading,_loaded,_disposed;private int _revision;private IReadOnlyList<InventoryListEntry> _rows=[];public InventoryCatalogView(IInventoryService service,IInventoryCloudService? cloud=null){_service=service??throw new ArgumentNullException(nameof(service));InitializeComponent();
 DesktopShortcuts.SetAction(NewInventory,ShortcutAction.New);
// _ready becomes true only after the state filter has its items and first selection, so
// ApplyFilter and UpdateState do nothing before then. Both Loaded and IsVisibleChanged refresh
// only while _loaded is false, so a control created hidden loads when first shown.
StateFilter.ItemsSource=new[]{new StateChoice(null,"Todos"),new(InventoryState.Counting,"Em contagem"),new(InventoryState.ClosedPendingAdjustments,"Encerrado · ajustes pendentes"),new(InventoryState.ClosedNoDifferences,"Encerrado sem diferenças")};StateFilter.SelectedIndex=0;_ready=true;Loaded+=async(_,__)=>{if(!_loaded)await RefreshAsync();};IsVisibleChanged+=async(_,__)=>{if(IsVisible&&!_loaded)await RefreshAsync();};UpdateState();}
 public event Action<long?>? OpenRequested;private sealed record StateChoice(InventoryState? State,string Label);
 /// <summary>
 /// _loaded is cleared before the visibility and loading checks, so a skipped refresh runs again
 /// the next time the control is loaded or shown.
 /// </summary>
 public async Task RefreshAsync(){if(_disposed)return;_loaded=false;if(!IsVisible||_loading)return;var revision=++_revision;_loading=true;UpdateState();CatalogStatus.Text="A consultar inventários…";try{var data=await _service.ListAsync(InventorySearch.Text,_lifetime.Token);if(_disposed||revision!=_revision)return;
 // Rows with an Id of zero or less are discarded.
 _rows=data.Where(row=>row.Id>0).ToArray();_loaded=true;ApplyFilter();return;
}catch(OperationCanceledException) when(_lifetime.IsCancellationRequested){return;
}catch(Exception exception) when(exception is not OutOfMemoryException){if(!_disposed)CatalogStatus.Text="Não foi possível actualizar os inventários. Tente novamente.";return;
}finally{if(!_disposed&&revision==_revision){_loading=false;UpdateState();}}}
private void ApplyFilter(){if(!_ready)return;var state=(StateFilter.SelectedItem as StateChoice)?.State;var rows=_rows.Where(row=>state is null||row.State==state).Select(row=>new CatalogRow(row)).ToArray();
// For example, 3 matching rows out of 10 loaded gives "3 inventários apresentados de 10
// carregados".
InventoryRows.ItemsSource=rows;CatalogStatus.Text=rows.Length==0?"Não existem inventários para esta pesquisa.":$"{rows.Length:N0} inventários apresentados de {_rows.Count:N0} carregados. Abra um inventário para consultar a moeda e os valores.";UpdateState();}
private void UpdateState(){if(!_ready)return;NewInventory.IsEnabled=_service.CanEdit&&!_loading;SearchInventory.IsEnabled=RefreshInventory.IsEnabled=!_loading;OpenInventory.IsEnabled=!_loading&&InventoryRows.SelectedItem is CatalogRow;}
private void FilterChanged(object s,System.Windows.RoutedEventArgs e)=>ApplyFilter();private void SelectionChanged(object s,System.Windows.RoutedEventArgs e)=>UpdateState();private async void RefreshClick(object s,System.Windows.RoutedEventArgs e)=>await RefreshAsync();
private async void SearchKey(object s,System.Windows.Input.KeyEventArgs e){if(e.Key==System.Windows.Input.Key.Enter){e.Handled=true;await RefreshAsync();}}
/// <summary>
/// A null id asks the host to create a new inventory.
/// </summary>
private void NewClick(object s,System.Windows.RoutedEventArgs e){if(NewInventory.IsEnabled)OpenRequested?.Invoke(null);}
private void OpenClick(object s,System.Windows.RoutedEventArgs e){if(InventoryRows.SelectedItem is CatalogRow row)OpenRequested?.Invoke(row.Record.Id);}
private void GridKey(object s,System.Windows.Input.KeyEventArgs e){if(e.Key==System.Windows.Input.Key.Enter){e.Handled=true;OpenClick(s,e);}}
private void DoubleClick(object s,System.Windows.Input.MouseButtonEventArgs e){
 // Walks up the visual tree, so only a double-click inside a row opens it; clicks on headers or
 // empty space do nothing.
 System.Windows.DependencyObject? source=e.OriginalSource as System.Windows.DependencyObject;while(source is not null && source is not System.Windows.Controls.DataGridRow)source=System.Windows.Media.VisualTreeHelper.GetParent(source);if(source is System.Windows.Controls.DataGridRow)OpenClick(s,e);}
 /// <summary>
 /// The Record column is suppressed, and the preparation date is shown as day/month/year with the
 /// pt-AO culture.
 /// </summary>
 private void GenerateColumn(object? s,DataGridAutoGeneratingColumnEventArgs e){if(e.PropertyName=="Record"){e.Cancel=true;return;}OperationalGridFormatting.ApplyNumeric(InventoryRows,e);if(e.PropertyName=="Preparação"&&e.Column is DataGridTextColumn)((DataGridBoundColumn)e.Column).Binding=new System.Windows.Data.Binding(e.PropertyName){StringFormat="dd/MM/yyyy HH:mm",ConverterCulture=System.Globalization.CultureInfo.GetCultureInfo("pt-AO")};}
 /// <summary>
 /// The revision is bumped before cancelling, so any load still in flight discards its result.
 /// </summary>
 public void Dispose(){if(_disposed)return;_disposed=true;_revision++;_lifetime.Cancel();_lifetime.Dispose();OpenRequested=null;}
 private sealed record CatalogRow(InventoryListEntry Record){public long ID=>Record.Id;public string Número=>Record.Code;public string Nome=>Record.Name;public string Armazém=>Record.Warehouse;public DateTime Preparação=>Record.SnapshotAt;public string Estado=>Record.StateText;public int Artigos=>Record.Lines;public int Contados=>Record.CountedLines;}}
