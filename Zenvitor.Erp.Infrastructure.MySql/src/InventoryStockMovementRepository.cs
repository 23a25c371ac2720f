/*
 * Declares two internal, sealed exception types that add nothing to Exception.
 */
using System;

namespace Zenvitor.Erp.Infrastructure.MySql;

internal sealed class InventoryConflictException : Exception;

internal sealed class InventoryAuthorizationException : Exception;
