/*
 * Describes a navigator entry as an immutable record and pairs it with an optional stored version
 * to form a pending change.
 */
using System;
using System.Collections.Generic;

namespace Zenvitor.Erp.Administrator
{
    /// <summary>Navigator Entry.</summary>
    internal sealed record NavigatorRecord(
        string Key,
        string Code,
        int? Id,
        string Name,
        string Description,
        string Parent,
        string Module,
        string Config,
        string List,
        string Sql,
        string Report,
        string Query,
        string Table,
        string GroupTable,
        string TypeTable,
        string NameEn,
        string NameFr
    );

    internal sealed record NavigatorChange(
        string Reference,
        NavigatorRecord Source,
        NavigatorRecord? Original
    )
    {
        /// <summary>
        /// Key, Name and Parent are read from Source, never from Original.
        /// </summary>
        public string Key => Source.Key;
        public string Name => Source.Name;
        public string Parent => Source.Parent;
        /// <summary>
        /// A null Original marks an addition; any other value marks an update.
        /// </summary>
        public string Action => Original is null ? "Adicionar" : "Actualizar";
    }
}
