/*
 * Holds the update catalogue's package entries as deserialized from JSON, and the record of one
 * detected installation. InstalledProduct works out which version is really installed, from
 * executable file versions or registry data. It then combines that version with the matched
 * package and any conflict to produce the availability text shown to the user, which ApplyAsync
 * checks again before installing.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace Zenvitor.Erp.Administrator;

/// <summary>
/// The lower-case property names mirror the catalogue's JSON keys; ValidatePackage checks every
/// value before use.
/// </summary>
internal sealed class ProductPackage
{
  public string slug { get; set; }
  public string version { get; set; }
  public string filename { get; set; }
  public string sha256 { get; set; }
  public long size { get; set; }
  public string channel { get; set; }
  public string notes { get; set; }
}

internal sealed class ProductCatalog
{
  public int schema { get; set; }
  public List<ProductPackage> packages { get; set; }
}

internal sealed class InstalledProduct
{
  public string Slug { get; set; }
  public string Name { get; set; }
  public string Directory { get; set; }
  public string? Executable { get; set; }
  public string? RegisteredVersion { get; set; }
  public bool CurrentUser { get; set; }
  public string? Components { get; set; }
  public string? IncludedIn { get; set; }
  public string? Conflict { get; set; }
  public ProductPackage? Package { get; set; }

  /// <summary>
  /// The Suite reports only its registry version. Native reads the executable's product version,
  /// and every other product reads its file version, each falling back to the registry. For the
  /// sync product a lower tray version wins: service 1.4.0 with tray 1.3.2 gives "1.3.2". An
  /// unparseable tray version is ignored.
  /// </summary>
  internal string? VersionText
  {
    get
    {
      if (Slug == "zenvitor-pos-suite")
      {
        return RegisteredVersion;
      }
      if (Slug == "zenvitor-erp-csharp")
      {
        return ProductUpdates.NativeVersion(Executable) ?? RegisteredVersion;
      }
      var version = ProductUpdates.FileVersion(Executable) ?? RegisteredVersion;
      if (Slug == "zenvitor-erp-web-sync")
      {
        var tray = ProductUpdates.FileVersion(Path.Combine(Directory, "Sync", "Zenvitor.SyncAgent.Tray.exe"));
        if (ProductUpdates.ParseVersion(Slug, tray) is { } trayVersion
          && trayVersion < ProductUpdates.ParseVersion(Slug, version))
        {
          return tray;
        }
      }
      return version;
    }
  }

  /// <summary>
  /// The checks run in this order, so an up-to-date product never shows its conflict. ApplyAsync
  /// proceeds only on the exact text "Disponível", which a homologacao package yields only when
  /// allowPreview is set.
  /// </summary>
  internal string Availability(bool allowPreview)
  {
    if (IncludedIn != null)
    {
      return "Incluído em " + IncludedIn;
    }
    if (Package is null) return "Sem instalador publicado";
    if (Executable is null || ProductUpdates.ParseVersion(Slug, VersionText) is null) return "Instalação ou versão por confirmar";
    if (ProductUpdates.ParseVersion(Slug, VersionText) >= ProductUpdates.ParseVersion(Slug, Package.version)) return "Atualizado";
    if (Conflict != null)
    {
      return Conflict;
    }
    if (Slug == "zenvitor-erp-update" && ProductUpdates.ErpWouldReplaceNewerAdmin(this)) return "O pacote ERP contém um Administrador anterior";
    return !allowPreview && Package.channel == "homologacao" ? "Disponível em homologação" : "Disponível";
  }
}
