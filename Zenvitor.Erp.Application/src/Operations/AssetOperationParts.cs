/*
 * Enums for asset meters, asset save outcomes and billing filters; in each, the first member is
 * the zero default.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum AssetMeterKind { Hours, Kilometres }
public enum AssetSaveStatus { Saved, Conflict, ValidationFailed, NotAuthorized, Unavailable }
public enum BillingModule { All, Sales, Purchases, Treasury, Inventory }
public enum BillingSource { All, Historical, Drafts }
