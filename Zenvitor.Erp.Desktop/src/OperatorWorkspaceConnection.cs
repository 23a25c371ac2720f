/*
 * Holds the service interfaces an operator workspace can use. The reader and operator self-service
 * are required, and every other service is nullable and null when not supplied.
 */
using Zenvitor.Erp.Application.Accounting;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop;

public sealed record OperatorWorkspaceConnection(
    IOperationsReader Reader,
    IOperatorSelfServiceService Operators,
    IDocumentOperationsService? Documents = null,
    IInventoryService? Inventory = null,
    IBillingSummaryReader? BillingSummary = null,
    IInventoryCloudService? Cloud = null,
    IInventoryAdjustmentDraftService? InventoryAdjustments = null,
    IDocumentDeliveryService? Deliveries = null,
    IDocumentReturnService? Returns = null,
    IHotelOperationsService? Hotel = null,
    IHumanResourcesService? HumanResources = null,
    IPurchasePlanningService? PurchasePlanning = null)
{
    /// <summary>
    /// Unlike the constructor parameters, these services can only be set through an object
    /// initializer, and they stay null if omitted.
    /// </summary>
    public IExpenseService? Expenses { get; init; }

    public ITreasuryService? Treasury { get; init; }

    public IAccountingService? Accounting { get; init; }
}
