/*
 * Payroll commands for the HR view: each button handler sends its work through Run, and the
 * commands share two fields, _period (the loaded month for the current run) and _draft (a
 * calculated preview). CalculateAsync reloads the period, refuses a closed one and stores a
 * preview. CloseAsync needs that preview, asks for confirmation, and passes the preview's
 * fingerprint to the service before clearing the draft and reloading. Changing the selection
 * discards both fields and reloads, so the next close needs a new calculation.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Zenvitor.Erp.Application.Operations;
using Zenvitor.Erp.Infrastructure.MySql;
using Hyperlink=System.Windows.Documents.Hyperlink;
using Inline=System.Windows.Documents.Inline;
using Run=System.Windows.Documents.Run;

namespace Zenvitor.Erp.Desktop.Controls;

internal sealed partial class HumanResourcesView : UserControl, IDisposable
{
    private async void OnCalculateClick(object? sender, RoutedEventArgs e)=>await Run(CalculateAsync);
    private async void OnCloseClick(object? sender, RoutedEventArgs e)=>await Run(CloseAsync);
    private async void OnEditPaymentClick(object? sender, RoutedEventArgs e)=>await Run(()=>EditPaymentAsync(false));
    private async void OnAddPaymentClick(object? sender, RoutedEventArgs e)=>await Run(()=>EditPaymentAsync(true));
    private async void OnVoidRunClick(object? sender, RoutedEventArgs e)=>await Run(VoidRunAsync);
    private async void OnSelectionReset(object? sender, EventArgs e)
    {
        // Dropping the draft here makes CloseAsync reject any preview left over from another run
        // or month.
        _draft=null;_period=null;
        await Run(LoadAsync);
    }

    private async Task LoadAsync(){_period=await _service.GetPeriodAsync(CurrentRun(),_token);ShowMonth();}
    private async Task CalculateAsync()
    {
        // The closed check below needs the status freshly loaded, not the one shown before the
        // click.
        await LoadAsync();
        if(_period?.Status==HrPeriodStatus.Closed) throw new HrException("Este processamento já está fechado. Consulte a folha guardada.");
        _draft=await _service.PreviewAsync(CurrentRun(),_token);
        ShowMonth(); if(_draft.Issues.Count>0) ShowIssues();
    }
    private async Task CloseAsync()
    {
        // The pattern needs a non-null draft with at least one slip and zero issues, so a draft
        // with 12 slips and 1 issue is still rejected.
        if(_draft is not {Slips.Count:>0, Issues.Count:0}) throw new HrException("Calcule e confira a prévia sem pendências antes de fechar a folha.");
        // Single throws unless exactly one RunKinds entry matches the draft's kind.
        var label=RunKinds.Single(item=>item.Value==_draft.Kind).Label;
        // If the user declines, nothing is sent and the draft is kept.
        if(Confirm(Owner,$"Fechar {label.ToLowerInvariant()} de {_draft.RunDate:dd/MM/yyyy} para {_draft.Slips.Count} funcionários?")){
            await _service.CloseAsync(CurrentRun(),_draft.Fingerprint,_token);_draft=null;await LoadAsync();Status("Folha fechada.");
        }
    }
    private async Task ReconcileAsync()
    {
        var report=await _service.ReconcileAsync(CurrentRun(),_token);
        // These counts match exact status texts, so a line with any other status is counted in
        // neither total.
        var rejected=report.Lines.Count(item=>item.Status=="Diferença");
        var matched=report.Lines.Count(item=>item.Status=="Conforme");
        Status($"{report.LegacyRecords} registos VB6 · {matched} valores conformes · {rejected} diferenças · {report.Issues.Count} pendências");
        var (panel,actions,grid)=Pane(("N.º","EmployeeCode",92),("Funcionário","EmployeeName",200),("Indicador","Metric",132),("VB6","Legacy",115),("C#","Current",115),("Diferença","Difference",115),("Estado","Status",132));
        var state=new ReconciliationState{result=report,owner=new(){view=this}};
        grid.ItemsSource=report.Lines;Action(actions,"Exportar comparação",state.ExportCsv);
        Action(actions,"Pendências",state.ShowIssues,report.Issues.Count>0);
        NewWindow("Conferência da folha com o VB6",panel,980).ShowDialog();
    }
    private async Task EditPaymentAsync(bool reverse)
    {
        // The view reloads only when the edit dialog reports a change.
        if(await EditPaymentAsync(SelectedSlip(),reverse)) await LoadAsync();
    }
    private async Task VoidRunAsync()
    {
        // The reason field is limited to 255 characters and marked required.
        var period=ClosedPeriod();var dialog=new HotelForm(Owner,$"Anular folha de {period.Month:MM/yyyy}");var reason=dialog.Input("Motivo","",255,true);
        var state=new VoidPeriodState{reason=reason,period=period,owner=new(){view=this}};
        // The reason is required and trimmed, and the view reloads only when the submission succeeds.
        if(SubmitOperation(dialog,state.ReadReason,state.VoidAsync,"Anular folha")) await LoadAsync();
    }
}
