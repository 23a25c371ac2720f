/*
 * A WPF wizard window that migrates an Access .mdb copy into MySQL through an injected
 * IMigrationWorkflow. It works in three stages: a connection test, an analysis and a migration.
 * Each stage reads the form, creates a fresh CancellationTokenSource, marks the window busy and
 * routes progress reports into the log and the progress bar. A successful analysis stores both the
 * analysis and the request that produced it, and any later edit to the inputs clears them, so a
 * migration only runs with inputs that were analysed and then confirmed. Passwords used by an
 * operation are remembered and masked in connection results, log lines, diagnostics and the report
 * viewer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
namespace Zenvitor.MigrationAssistant;
public partial class MainWindow:Window{private readonly IMigrationWorkflow _workflow;private CancellationTokenSource? _operation;Zenvitor.Migration.Core.MigrationAnalysis? _analysis;Zenvitor.Migration.Core.MigrationRequest? _request;LocalMigrationServer? _local;bool _ready,_busy,_populating,_closed,_targetDefaultsApplied;readonly List<string>_secrets=[];string _manualHost="127.0.0.1",_manualPort="3307",_manualUser="";
 /// <summary>
 /// Uses the real workflow and turns on discovery of local installer credentials once the window
 /// has loaded.
 /// </summary>
 public MainWindow():this(new MigrationWorkflow(),true){}
 /// <summary>
 /// _ready is set only after InitializeComponent, so change events raised while the XAML applies
 /// its initial values are ignored by the handlers that check it. The Closed handler cancels any
 /// running operation, clears both password boxes, the stored request and the remembered secrets.
 /// It also sets _closed, which tells awaits that finish later not to touch the UI.
 /// </summary>
 public MainWindow(IMigrationWorkflow workflow,bool discoverLocalCredentials=false){_workflow=workflow;InitializeComponent();_ready=true;
  // Keep the form within the visible work area of small or scaled displays. Minimum sizes never exceed the resulting size.
  Width=Math.Min(Width,SystemParameters.WorkArea.Width);Height=Math.Min(Height,SystemParameters.WorkArea.Height);MinWidth=Math.Min(MinWidth,Width);MinHeight=Math.Min(MinHeight,Height);MaxWidth=SystemParameters.WorkArea.Width;MaxHeight=SystemParameters.WorkArea.Height;Closing+=WindowClosing;Closed+=((_,_)=>{_closed=true;_operation?.Cancel();_operation?.Dispose();SourcePassword.Clear();TargetPassword.Clear();_request=null;_secrets.Clear();});if(discoverLocalCredentials)Loaded+=async(_,_)=>await DiscoverLocalAsync();UpdateActions();}
 /// <summary>
 /// Migration requires all of the following: the window is idle, the analysis allows migration and
 /// has no Error diagnostic, the confirmation box is ticked, and a request is stored. AnalyzeAsync
 /// is the only method that sets _analysis and _request together.
 /// </summary>
 public bool IsBusy=>_busy;public bool CanMigrate=>!_busy&&_analysis?.CanMigrate==true&&_analysis.Diagnostics.All(issue=>issue.Severity!=Zenvitor.Migration.Core.MigrationSeverity.Error)&&ConfirmMigration.IsChecked==true&&_request is not null;
 /// <summary>
 /// Ignored while busy. Each value is applied only if usable: a port of 0 or 70000 leaves the port
 /// box unchanged. Applying any value sets _targetDefaultsApplied, which stops local discovery from
 /// later overwriting the port.
 /// </summary>
 public void ApplyTargetDefaults(string? host,uint? port,string? database){if(_busy)return;if(!string.IsNullOrWhiteSpace(host)){TargetHost.Text=host;_targetDefaultsApplied=true;}if(port is>0 and <=65535){TargetPort.Text=port.Value.ToString(CultureInfo.InvariantCulture);_targetDefaultsApplied=true;}if(!string.IsNullOrWhiteSpace(database)){TargetDatabase.Text=database;_targetDefaultsApplied=true;}}
 /// <summary>
 /// The window may close during the await, so _closed is checked before the UI is updated. The
 /// discovered port fills the port box only when no defaults were applied and no operation is
 /// running. Any failure other than OutOfMemoryException leaves the local option disabled and shows
 /// a hint instead.
 /// </summary>
 async Task DiscoverLocalAsync(){try{_local=await LocalMigrationServer.DiscoverAsync();if(_closed)return;UseLocalSetup.IsEnabled=_local is not null;if(_local is not null){LocalSetupHint.Text="Servidor local verificado. Esta opção está disponível para o administrador do Windows que efectuou a instalação.";if(!_targetDefaultsApplied&&!_busy)TargetPort.Text=_local.Port.ToString(CultureInfo.InvariantCulture);}}catch(Exception exception)when(exception is not OutOfMemoryException){if(!_closed)LocalSetupHint.Text="Introduza uma conta MySQL autorizada. As credenciais locais não estão disponíveis nesta sessão.";}}
 /// <summary>
 /// Cancelling the dialog leaves the current path unchanged.
 /// </summary>
 void PickSourceClick(object sender,RoutedEventArgs e){var dialog=new Microsoft.Win32.OpenFileDialog{Title="Seleccionar cópia offline Zenvitor ERP",Filter="Base Access (*.mdb)|*.mdb",DefaultExt=".mdb",CheckFileExists=true,Multiselect=false};if(dialog.ShowDialog(this)==true)SourcePath.Text=dialog.FileName;}
 void InputChanged(object sender,RoutedEventArgs e)=>InvalidateAnalysis();void PasswordChanged(object sender,RoutedEventArgs e)=>InvalidateAnalysis();
 /// <summary>
 /// Editing server fields also discards the database list from the last connection test.
 /// _populating suppresses this while LocalSetupChanged writes the fields itself.
 /// </summary>
 void ServerInputChanged(object sender,RoutedEventArgs e){if(!_ready||_populating)return;ClearConnection();InvalidateAnalysis();}
 void ClearConnection(){AvailableDatabases.ItemsSource=null;AvailableDatabases.IsEnabled=false;ConnectionStatus.Text="";}
 /// <summary>
 /// Skipped while busy, so the SelectedItem assignment made during TestConnectionAsync does not
 /// overwrite the database name typed by the user.
 /// </summary>
 void AvailableDatabaseChanged(object sender,System.Windows.Controls.SelectionChangedEventArgs e){if(_ready&&!_busy&&AvailableDatabases.SelectedItem is string database)TargetDatabase.Text=database;}
 /// <summary>
 /// Resets everything derived from a previous analysis, including the confirmation tick. It does
 /// nothing while busy, so control changes made during an operation cannot wipe its results.
 /// </summary>
 void InvalidateAnalysis(){if(!_ready||_busy||_populating)return;_analysis=null;_request=null;ConfirmMigration.IsChecked=false;TablePreview.ItemsSource=null;FinancialPreview.ItemsSource=null;AnalysisSummary.Text="Analise a origem e o destino antes de migrar.";AnalysisDestination.Text="";SourceHash.Text="";Diagnostics.Clear();ReportPath.Clear();ViewReport.IsEnabled=false;UpdateActions();}
 /// <summary>
 /// Switching to local mode saves the manual host, port and user, then fills in loopback, the
 /// discovered port and root. Switching back restores the saved values. The password is not saved.
 /// If the box is ticked but no local server was found, the manual values are restored. The edits
 /// run under _populating so they cause one clear and one invalidation at the end, not one per
 /// field.
 /// </summary>
 void LocalSetupChanged(object sender,RoutedEventArgs e){if(!_ready)return;_populating=true;try{var local=UseLocalSetup.IsChecked==true&&_local is not null;if(local){_manualHost=TargetHost.Text;_manualPort=TargetPort.Text;_manualUser=TargetUser.Text;TargetHost.Text="127.0.0.1";TargetPort.Text=_local!.Port.ToString(CultureInfo.InvariantCulture);TargetUser.Text="root";}else{TargetHost.Text=_manualHost;TargetPort.Text=_manualPort;TargetUser.Text=_manualUser;}TargetHost.IsEnabled=TargetPort.IsEnabled=TargetUser.IsEnabled=TargetPassword.IsEnabled=!local;}finally{_populating=false;}ClearConnection();InvalidateAnalysis();}
 /// <summary>
 /// Returns null after setting WizardStatus when the input is invalid. The port is parsed with
 /// NumberStyles.None, so "3307" passes but " 3307", "+3307" or "3.307" fail. Host and user are
 /// trimmed, but the password is used exactly as typed.
 /// </summary>
 Zenvitor.Migration.Core.MigrationTarget? BuildTarget(string database){if(UseLocalSetup.IsChecked==true){if(_local is null){WizardStatus.Text="As credenciais do instalador não estão disponíveis. Utilize uma conta MySQL autorizada.";return null;}return _local.Target(database);}if(!uint.TryParse(TargetPort.Text,NumberStyles.None,CultureInfo.InvariantCulture,out var port)||port is<1 or>65535||string.IsNullOrWhiteSpace(TargetHost.Text)||string.IsNullOrWhiteSpace(TargetUser.Text)){WizardStatus.Text="Indique servidor, porta e utilizador MySQL válidos.";return null;}return new(TargetHost.Text.Trim(),port,database,TargetUser.Text.Trim(),TargetPassword.Password);}
 /// <summary>
 /// Checks run in order: source file, then database name, then target. The first failure sets
 /// WizardStatus and returns null. Both passwords are remembered before any operation runs, so
 /// later messages can mask them. Each request gets its own work folder named by a GUID in "N"
 /// format. An empty Access password is passed as null.
 /// </summary>
 Zenvitor.Migration.Core.MigrationRequest? BuildRequest(){var source=SourcePath.Text.Trim();var database=TargetDatabase.Text.Trim();if(!File.Exists(source)||!Path.GetExtension(source).Equals(".mdb",StringComparison.OrdinalIgnoreCase)){WizardStatus.Text="Seleccione uma cópia .mdb existente.";return null;}if(database.Length==0){WizardStatus.Text="Indique o nome da base de destino.";return null;}var target=BuildTarget(database);if(target is null)return null;RememberSecret(SourcePassword.Password);RememberSecret(target.Password);var workDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zenvitor ERP","Migration","Runs",Guid.NewGuid().ToString("N"));return new(Path.GetFullPath(source),SourcePassword.Password.Length==0?null:SourcePassword.Password,target,workDirectory,Path.Combine(AppContext.BaseDirectory,"AccessReader","Zenvitor.Legacy.AccessReader.exe")){CreateTargetIfMissing=CreateTargetIfMissing.IsChecked==true};}
 /// <summary>
 /// The target is built with an empty database name because only the server is being tested.
 /// BuildTarget can still return null despite the suppression, so null is checked separately, and
 /// exceptions from local credentials are caught. Cancellation is checked after the await even when
 /// no exception was thrown. The database list preselects the current target name when the server
 /// reports it. The summary picks the zero, singular or plural wording.
 /// </summary>
 public async Task TestConnectionAsync(){if(_busy||_closed)return;ClearConnection();Zenvitor.Migration.Core.MigrationTarget target;try{target=BuildTarget("")!;}catch(Exception exception)when(exception is not OutOfMemoryException){WizardStatus.Text=ConnectionStatus.Text="Não foi possível carregar a credencial local do instalador.";return;}if(target is null){ConnectionStatus.Text=WizardStatus.Text;return;}RememberSecret(target.Password);_operation?.Dispose();var operation=_operation=new CancellationTokenSource();SetBusy(true);WizardStatus.Text=ConnectionStatus.Text="A testar a ligação MySQL…";try{var result=await _workflow.TestConnectionAsync(target,operation.Token);if(_closed)return;if(operation.IsCancellationRequested){WizardStatus.Text=ConnectionStatus.Text="Teste de ligação cancelado.";return;}if(result.Error is not null){WizardStatus.Text=ConnectionStatus.Text=Safe(result.Error.Message);return;}AvailableDatabases.ItemsSource=result.Databases;AvailableDatabases.IsEnabled=result.Databases.Count>0;AvailableDatabases.SelectedItem=result.Databases.FirstOrDefault(name=>name==TargetDatabase.Text);var databaseSummary=result.Databases.Count switch{0=>"Nenhuma base de dados empresarial visível.",1=>"1 base de dados disponível.",_=>$"{result.Databases.Count} bases de dados disponíveis."};WizardStatus.Text=ConnectionStatus.Text=Safe("Ligação confirmada · MySQL "+result.ServerVersion+" · "+databaseSummary);}catch(OperationCanceledException)when(operation.IsCancellationRequested){if(!_closed)WizardStatus.Text=ConnectionStatus.Text="Teste de ligação cancelado.";}catch(Exception exception)when(exception is not OutOfMemoryException){if(!_closed)WizardStatus.Text=ConnectionStatus.Text="Não foi possível testar a ligação MySQL.";}finally{if(!_closed)SetBusy(false);}}
 /// <summary>
 /// The previous analysis is dropped before the await, so a failed run cannot leave an old analysis
 /// enabling migration. Steps index 2 is the run page and index 1 is shown after success. The
 /// progress callback compares _operation with the captured source, so late reports from an older
 /// operation are ignored. The report path is shown even when the run was cancelled.
 /// </summary>
 public async Task AnalyzeAsync(){if(_busy||_closed)return;Zenvitor.Migration.Core.MigrationRequest? request;try{request=BuildRequest();}catch(Exception exception)when(exception is not OutOfMemoryException){WizardStatus.Text="Não foi possível preparar a ligação. Confirme a conta MySQL e as credenciais locais.";return;}if(request is null)return;_analysis=null;_request=null;ConfirmMigration.IsChecked=false;_operation?.Dispose();_operation=new CancellationTokenSource();SetBusy(true);Steps.SelectedIndex=2;RunHeading.Text="A analisar origem e destino";ProgressLog.Clear();OperationProgress.IsIndeterminate=true;WizardStatus.Text="A criar e analisar a cópia privada…";try{var currentOperation=_operation;var analysis=await _workflow.AnalyzeAsync(request,new Progress<Zenvitor.Migration.Core.MigrationProgress>(progress=>{if(ReferenceEquals(_operation,currentOperation))ShowProgress(progress);}),_operation.Token);if(_closed)return;SetReport(analysis.ReportPath);
  // A cancelled analysis is discarded, except when a diagnostic has code TARGET_MODEL_INCOMPLETE;
  // then it is stored and shown like a completed one. The status message tells the user whether
  // the analysis allows migration or contains blocking errors.
  if(_operation.IsCancellationRequested&&analysis.Diagnostics.All(issue=>issue.Code!="TARGET_MODEL_INCOMPLETE")){WizardStatus.Text="Análise cancelada. Não foram importados dados.";RunHeading.Text="Análise cancelada";return;}_analysis=analysis;_request=request;TablePreview.ItemsSource=analysis.Tables;FinancialPreview.ItemsSource=analysis.FinancialTotals;Diagnostics.Text=FormatDiagnostics(analysis.Diagnostics);AnalysisSummary.Text=$"{analysis.TableCount:N0} tabelas · {analysis.RowCount:N0} registos na origem";AnalysisDestination.Text=$"Origem: {Path.GetFileName(request.SourcePath)}   →   Destino: {request.Target.Host}:{request.Target.Port} / {request.Target.Database}";SourceHash.Text="SHA-256 da origem: "+analysis.SourceSha256;WizardStatus.Text=analysis.CanMigrate&&analysis.Diagnostics.All(issue=>issue.Severity!=Zenvitor.Migration.Core.MigrationSeverity.Error)?"Reveja a análise e confirme a origem e o destino para activar a migração.":"A análise encontrou bloqueios. Consulte os diagnósticos antes de continuar.";RunHeading.Text="Análise concluída";Steps.SelectedIndex=1;}catch(OperationCanceledException)when(_operation.IsCancellationRequested){if(!_closed){WizardStatus.Text="Análise cancelada. Não foram importados dados.";RunHeading.Text="Análise cancelada";}}catch(Exception exception)when(exception is not OutOfMemoryException){if(!_closed){WizardStatus.Text="Não foi possível concluir a análise. Confirme o ficheiro, a senha Access, o leitor instalado e a ligação MySQL.";RunHeading.Text="Análise indisponível";}}finally{if(!_closed){SetBusy(false);OperationProgress.IsIndeterminate=false;}}}
 /// <summary>
 /// The analysis and request are copied into locals before the await. The finally block always
 /// clears them, so every migration attempt, whatever its outcome, needs a new analysis and a new
 /// confirmation. The status message distinguishes success, a confirmed rollback and an unconfirmed
 /// target state. The bar is forced to 100 only on success.
 /// </summary>
 public async Task MigrateAsync(){if(!CanMigrate||_analysis is null||_request is null)return;var analysis=_analysis;var request=_request;_operation?.Dispose();_operation=new CancellationTokenSource();SetBusy(true);Steps.SelectedIndex=2;RunHeading.Text="A migrar os dados";WizardStatus.Text="Migração em curso. Aguarde a conclusão ou a reversão confirmada.";OperationProgress.IsIndeterminate=true;try{var currentOperation=_operation;var result=await _workflow.MigrateAsync(request,analysis,new Progress<Zenvitor.Migration.Core.MigrationProgress>(progress=>{if(ReferenceEquals(_operation,currentOperation))ShowProgress(progress);}),_operation.Token);if(_closed)return;SetReport(result.ReportPath);FinancialPreview.ItemsSource=result.FinancialTotals;Diagnostics.Text=FormatDiagnostics(result.Diagnostics);RunHeading.Text=result.Success?"Migração concluída":result.Cancelled?"Migração cancelada":"Migração não concluída";WizardStatus.Text=result.Success?$"Importadas {result.ImportedTables:N0} tabelas e {result.ImportedRows:N0} registos. Consulte a reconciliação no relatório.":result.RolledBack?"As alterações desta importação foram revertidas no destino. Consulte o relatório.":"O estado final do destino não foi confirmado. Consulte o relatório antes de voltar a utilizar esta base.";AppendLog(WizardStatus.Text);OperationProgress.Value=result.Success?100:OperationProgress.Value;}catch(OperationCanceledException)when(_operation.IsCancellationRequested){if(!_closed){RunHeading.Text="Cancelamento solicitado";WizardStatus.Text="A operação terminou sem confirmação do estado do destino. Verifique o relatório e a base antes de continuar.";}}catch(Exception exception)when(exception is not OutOfMemoryException){if(!_closed){RunHeading.Text="Migração interrompida";WizardStatus.Text="Não foi possível confirmar a migração nem o estado final do destino. Consulte o relatório e confirme a base antes de continuar.";}}finally{_analysis=null;_request=null;if(!_closed){ConfirmMigration.IsChecked=false;SetBusy(false);OperationProgress.IsIndeterminate=false;}}}
 /// <summary>
 /// Rows are preferred over tables for the percentage. Example: 250 of 1000 rows gives 25; with
 /// TotalRows 0, 3 of 12 tables also gives 25. When both totals are zero the bar becomes
 /// indeterminate, and the clamp keeps over-reported counts at 100.
 /// </summary>
 void ShowProgress(Zenvitor.Migration.Core.MigrationProgress progress){if(_closed||!_busy)return;RunHeading.Text=Safe(progress.Message);AppendLog(progress.Message);ProgressCounts.Text=$"{progress.CompletedTables:N0} / {progress.TotalTables:N0} tabelas · {progress.CompletedRows:N0} / {progress.TotalRows:N0} registos";var denominator=progress.TotalRows>0?progress.TotalRows:progress.TotalTables;var numerator=progress.TotalRows>0?progress.CompletedRows:progress.CompletedTables;OperationProgress.IsIndeterminate=denominator<=0;if(denominator>0)OperationProgress.Value=Math.Clamp(100.0*numerator/denominator,0,100);}
 void SetBusy(bool busy){_busy=busy;Inputs.IsEnabled=!busy;ConfirmMigration.IsEnabled=!busy;UpdateActions();}
 /// <summary>
 /// Cancel is enabled only while busy and before a cancel has been requested, so it cannot be
 /// pressed twice. The report button needs the report file to exist on disk.
 /// </summary>
 void UpdateActions(){if(!_ready)return;Analyze.IsEnabled=!_busy;Migrate.IsEnabled=CanMigrate;CancelOperation.IsEnabled=_busy&&_operation?.IsCancellationRequested!=true;ViewReport.IsEnabled=!_busy&&File.Exists(ReportPath.Text);}
 /// <summary>
 /// Closing while busy is refused and turned into a cancel request. The user has to close the
 /// window again after the operation ends.
 /// </summary>
 void ConfirmationChanged(object sender,RoutedEventArgs e)=>UpdateActions();async void TestConnectionClick(object sender,RoutedEventArgs e)=>await TestConnectionAsync();async void AnalyzeClick(object sender,RoutedEventArgs e)=>await AnalyzeAsync();async void MigrateClick(object sender,RoutedEventArgs e)=>await MigrateAsync();void CancelClick(object sender,RoutedEventArgs e){_operation?.Cancel();WizardStatus.Text="A cancelar. Aguarde o resultado da operação.";UpdateActions();}void WindowClosing(object? sender,System.ComponentModel.CancelEventArgs e){if(!_busy)return;e.Cancel=true;CancelClick(this,new RoutedEventArgs());}
 /// <summary>
 /// Empty values and duplicates are not stored.
 /// </summary>
 void RememberSecret(string value){if(value.Length>0&&!_secrets.Contains(value))_secrets.Add(value);}
 /// <summary>
 /// Secrets are replaced longest first, so a secret containing another is masked whole. With "abc"
 /// and "abc123", the text "abc123" becomes "[oculto]" rather than "[oculto]123".
 /// </summary>
 string Safe(string text){foreach(var secret in _secrets.OrderByDescending(value=>value.Length))text=text.Replace(secret,"[oculto]",StringComparison.Ordinal);return text;}
 /// <summary>
 /// Text is masked before it is appended. Once the log exceeds 120,000 characters, only the last
 /// 100,000 are kept, which bounds memory during long runs.
 /// </summary>
 void AppendLog(string text){ProgressLog.AppendText(Safe(text)+Environment.NewLine);if(ProgressLog.Text.Length>120_000)ProgressLog.Text=ProgressLog.Text[^100_000..];ProgressLog.ScrollToEnd();}
 /// <summary>
 /// Each line reads "label · table: message", with the table part omitted when it is null, and is
 /// then masked. Any severity other than Error or Warning is shown as Informação.
 /// </summary>
 string FormatDiagnostics(IReadOnlyList<Zenvitor.Migration.Core.MigrationDiagnostic> issues)=>string.Join(Environment.NewLine,issues.Select(issue=>Safe(Severity(issue.Severity)+" · "+(issue.Table is null?"":issue.Table+": ")+issue.Message)));static string Severity(Zenvitor.Migration.Core.MigrationSeverity severity)=>severity switch{Zenvitor.Migration.Core.MigrationSeverity.Error=>"Bloqueio",Zenvitor.Migration.Core.MigrationSeverity.Warning=>"Aviso",_=>"Informação"};
 /// <summary>
 /// The report is read and masked before display, and opens as a modal read-only window. A read
 /// failure shows a status message instead of throwing.
 /// </summary>
 void SetReport(string path){ReportPath.Text=path;UpdateActions();}void ViewReportClick(object sender,RoutedEventArgs e){try{var text=Safe(File.ReadAllText(ReportPath.Text));var window=new Window{Owner=this,Title="Relatório de migração — Zenvitor ERP",Width=Math.Min(920,SystemParameters.WorkArea.Width),Height=Math.Min(680,SystemParameters.WorkArea.Height),WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=System.Windows.Media.Brushes.White,Icon=Icon,Content=new System.Windows.Controls.TextBox{Text=text,IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=System.Windows.Controls.ScrollBarVisibility.Auto,Padding=new(20),FontFamily=new("Consolas"),FontSize=12}};window.ShowDialog();}catch(Exception exception)when(exception is not OutOfMemoryException){WizardStatus.Text="Não foi possível abrir o relatório desta operação.";}}
 void GridColumn(object sender,System.Windows.Controls.DataGridAutoGeneratingColumnEventArgs e){var labels=new Dictionary<string,string>{["Name"]="Origem",["Rows"]="Registos",["TargetTable"]="Destino",["Status"]="Resultado",["Table"]="Tabela",["Currency"]="Moeda",["SourceTotal"]="Total na origem",["TargetTotal"]="Total no destino",["Difference"]="Diferença"};if(labels.TryGetValue(e.PropertyName,out var label))e.Column.Header=label;if((e.PropertyType==typeof(long)||e.PropertyType==typeof(int)||e.PropertyName is "SourceTotal" or "TargetTotal" or "Difference")&&e.Column is System.Windows.Controls.DataGridTextColumn text){if(e.PropertyType==typeof(long)||e.PropertyType==typeof(int))text.Binding=new System.Windows.Data.Binding(e.PropertyName){StringFormat="N0",ConverterCulture=CultureInfo.GetCultureInfo("pt-AO")};text.ElementStyle=new(typeof(System.Windows.Controls.TextBlock)){Setters={new System.Windows.Setter(System.Windows.Controls.TextBlock.TextAlignmentProperty,System.Windows.TextAlignment.Right)}};text.HeaderStyle=new(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)){Setters={new System.Windows.Setter(HorizontalContentAlignmentProperty,System.Windows.HorizontalAlignment.Right)}};}}
}
