/*
 * Line kinds, save outcomes and storage kinds for documents; each enum defaults to its first
 * member.
 */
namespace Zenvitor.Erp.Application.Operations;

public enum DocumentLineKind { Item, RoundingAdjustment }
public enum DocumentSaveStatus { Saved, Conflict, ValidationFailed, NotAuthorized, Unavailable }
public enum DocumentStorageKind { Legacy, Draft }
