/*
 * Backs the article edit form. ArticleEditField holds one editable value as text, a nullable flag
 * or a catalog choice, remembers the value it was reset to, and turns its current input back into
 * a typed value. ArticleComandaEditState shows two flag fields as one row. ArticlePriceEditor
 * edits one price row. Each setter ignores input while the owning ArticleDetailViewModel forbids
 * editing, raises PropertyChanged and then reports the edit to that owner; unchanged inputs hand
 * back the stored value untouched, so opening and saving never rewrite it.
 */
using System.Globalization;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Zenvitor.Erp.Application.Operations;

namespace Zenvitor.Erp.Desktop.ViewModels;

/// <summary>
/// Parses amounts typed by the user for both editors below.
/// </summary>
internal static class ArticleEditorNumbers
{
    // Thousands groups written with a dot or a space are accepted only when
    // they are well formed; they are then stripped and the rest is parsed
    // with the pt-AO comma as decimal separator.
    internal static bool TryDecimal(string text, out decimal value)
    {
        // Non-breaking and narrow no-break spaces become ordinary spaces, so a grouped number
        // pasted from formatted text can still match the grouping pattern.
        var normalized = text.Trim().Replace('\u00A0', ' ').Replace('\u202F', ' ');
        if (normalized.Contains('.') || normalized.Contains(' '))
        {
            // Example: "1.234,5" matches, is stripped to "1234,5" and yields 1234.5; "12.34" fails
            // the pattern and returns false, since a dot here is only ever read as a group
            // separator.
            if (!Regex.IsMatch(
                    normalized,
                    @"^[+-]?\d{1,3}(?:[. ]\d{3})+(?:,\d+)?$",
                    RegexOptions.CultureInvariant))
            {
                value = default;
                return false;
            }
            normalized = normalized.Replace(".", string.Empty, StringComparison.Ordinal)
                .Replace(" ", string.Empty, StringComparison.Ordinal);
        }
        // Only a leading sign and a decimal point are allowed, so group separators, currency
        // symbols or exponents left in the text make this return false.
        return decimal.TryParse(
            normalized,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.GetCultureInfo("pt-AO"),
            out value);
    }
}

/// <summary>
/// One form input bound to a key of the owner; which of Text, Flag or SelectedOption is live
/// depends on IsCombo and on whether ValueType is bool or bool?.
/// </summary>
public sealed class ArticleEditField : INotifyPropertyChanged
{
    private readonly ArticleDetailViewModel _owner;
    /// <summary>
    /// The value last passed to Reset; IsChanged and Value compare against it.
    /// </summary>
    private object? _original;
    private string _text = "";
    private bool? _flag;
    private ArticleCatalogOption? _selected;
    private IReadOnlyList<ArticleCatalogOption> _options = Array.Empty<ArticleCatalogOption>();

    internal ArticleEditField(ArticleDetailViewModel owner, string key, string label, Type type, bool combo = false)
    {
        _owner = owner;
        Key = key;
        Label = label;
        ValueType = type;
        IsCombo = combo;
    }

    public string Key { get; }
    public string Label { get; }
    internal Type ValueType { get; }
    public bool IsCombo { get; }
    public bool IsFlag => (Nullable.GetUnderlyingType(ValueType) ?? ValueType) == typeof(bool);
    public bool IsText => !IsCombo && !IsFlag;
    public bool IsNumeric
    {
        get { var type = Nullable.GetUnderlyingType(ValueType) ?? ValueType; return type == typeof(decimal) || type == typeof(int); }
    }
    /// <summary>
    /// Asked of the owner on each read, so bindings see a change of permission only when
    /// NotifyState or Reset raises a change for all properties.
    /// </summary>
    public bool IsEnabled => _owner.CanEditField(Key);
    public bool IsReadOnly => !IsEnabled;
    public string Text
    {
        get => _text;
        set
        {
            // Input while disabled is dropped silently; the owner is told only after listeners
            // have seen the new text.
            if (!IsEnabled || _text == value) return;
            _text = value; Changed(); _owner.FieldEdited(this);
        }
    }
    public bool? Flag
    {
        get => _flag;
        set
        {
            if (!IsEnabled || _flag == value) return;
            _flag = value; Changed(); _owner.FieldEdited(this);
        }
    }
    public ArticleCatalogOption? SelectedOption
    {
        get => _selected;
        set
        {
            if (!IsEnabled || ReferenceEquals(_selected, value)) return;
            _selected = value; Changed(); _owner.FieldEdited(this);
        }
    }
    public IReadOnlyList<ArticleCatalogOption> Options => _options;
    /// <summary>
    /// Text fields compare against the formatted original: a decimal stored as 12.50 shows as
    /// "12,5", so retyping "12,5" counts as unchanged while "12,50" counts as changed.
    /// </summary>
    internal bool IsChanged => IsCombo ? !Equals(_original, _selected?.Id) : IsFlag ? !Equals(_original, _flag) : _text != Format(_original);

    internal object? Value()
    {
        // Unchanged fields return the stored object itself, so no reparse can alter it.
        if (!IsChanged) return _original;
        if (IsCombo) return _selected?.Id;
        if (IsFlag) return _flag;
        var type = Nullable.GetUnderlyingType(ValueType) ?? ValueType;
        // String fields return the text as typed, blank or whitespace included.
        if (type == typeof(string)) return _text;
        // Blank input means null for nullable types and is rejected for non-nullable ones.
        if (string.IsNullOrWhiteSpace(_text))
        {
            if (Nullable.GetUnderlyingType(ValueType) is not null) return null;
            throw new ArgumentException(Label + ": indique um valor.");
        }
        if (ArticleEditorNumbers.TryDecimal(_text, out var number))
        {
            if (type == typeof(decimal)) return number;
            // An int needs a whole number within range: "3,0" gives 3, while "3,5" or a value
            // above int.MaxValue falls through to the exception.
            if (type == typeof(int) && number == decimal.Truncate(number) && number >= int.MinValue && number <= int.MaxValue) return (int)number;
        }
        throw new ArgumentException(Label + ": valor inválido. Utilize a vírgula como separador decimal.");
    }

    /// <summary>
    /// Loads a stored value without going through the setters, so it works while the field is
    /// disabled and does not call FieldEdited.
    /// </summary>
    internal void Reset(object? value, IReadOnlyList<ArticleCatalogOption>? options = null)
    {
        // _flag becomes null for any non-bool value; _text holds the formatted value for every
        // kind of field.
        _original = value; _text = Format(value); _flag = value as bool?;
        if (IsCombo)
            SetOptions(options ?? Array.Empty<ArticleCatalogOption>(), value as int?);
        // An empty property name tells bindings that every property may have changed.
        Changed(string.Empty);
    }

    internal void SetOptions(IReadOnlyList<ArticleCatalogOption> options, int? selected)
    {
        // Clear the selection before the list is replaced, so the old selected
        // object is never matched against the new entries.
        _selected = null;
        Changed(nameof(SelectedOption));
        // Copied so the entries added below do not alter the caller's list.
        var list = options.ToList();
        if (!list.Any(option => option.Id is null))
            list.Insert(0, new ArticleCatalogOption(null, "", "—", null));
        // A stored code missing from the offered options is NOT substituted;
        // it is listed with its id, so the record shows what is stored even
        // outside the visible set.
        if (selected is { } chosen && !list.Any(option => option.Id == chosen))
            list.Add(new ArticleCatalogOption(chosen, "", "Valor guardado #" + chosen + " — fora do catálogo", null));
        _options = list;
        Changed(nameof(Options));
        // Takes the first entry with that id, which the additions above guarantee exists whenever
        // an id is given.
        _selected = selected is not null ? list.FirstOrDefault(option => option.Id == selected) : null;
        Changed(nameof(SelectedOption));
    }

    internal void NotifyState() => Changed(string.Empty);
    /// <summary>
    /// Decimals print without grouping and without trailing zeros, up to 28 fractional digits:
    /// 1234.50 becomes "1234,5", which TryDecimal reads back as the same number; null becomes an
    /// empty string.
    /// </summary>
    private static string Format(object? value) => value is decimal d ? d.ToString("0.############################", CultureInfo.GetCultureInfo("pt-AO")) : Convert.ToString(value, CultureInfo.GetCultureInfo("pt-AO")) ?? "";
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Shows one destination's print and monitor flags as one row; it stores no value of its own.
/// </summary>
public sealed class ArticleComandaEditState : INotifyPropertyChanged
{
    private readonly ArticleEditField _print;
    private readonly ArticleEditField _monitor;
    internal ArticleComandaEditState(string destination, ArticleEditField print, ArticleEditField monitor)
    {
        Destination = destination; _print = print; _monitor = monitor;
        // Any change on either field is re-raised as a change of all properties, since Print,
        // Monitor and IsEnabled all read through to the fields.
        print.PropertyChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        monitor.PropertyChanged += (_, _) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }
    public string Destination { get; }
    public bool? Print { get => _print.Flag; set => _print.Flag = value; }
    public bool? Monitor { get => _monitor.Flag; set => _monitor.Flag = value; }
    /// <summary>
    /// Enablement follows the print field only.
    /// </summary>
    public bool IsEnabled => _print.IsEnabled;
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed partial class ArticlePriceEditor : INotifyPropertyChanged
{
    /// <summary>
    /// Edits one price row; the text fields start from the row's stored values and are parsed back
    /// only in Build.
    /// </summary>
    private readonly ArticleDetailViewModel _owner;
    private readonly ArticlePriceEditRow _original;
    private ArticleCatalogOption? _list;
    private string _lot, _color, _p1, _p2, _p3;
    // The dropdown's selectable values: the owner/article lists plus, when the
    // row is stored against a list it does not offer, that exact list — so
    // opening never silently repoints an existing row to another list.
    private readonly IReadOnlyList<ArticleCatalogOption> _lists;
    internal ArticlePriceEditor(ArticleDetailViewModel owner, ArticlePriceEditRow row, IReadOnlyList<ArticleCatalogOption> lists)
    {
        _owner = owner; _original = row;
        _lot = row.Lot ?? ""; _color = row.Color ?? "";
        _p1 = Money(row.Price1); _p2 = Money(row.Price2); _p3 = Money(row.Price3);
        var listed = lists.ToList();
        if (row.PriceListId is { } stored && !listed.Any(option => option.Id == stored))
            listed.Add(new ArticleCatalogOption(stored, "", "Origem guardada #" + stored + " — fora do catálogo", null)
            {
                CurrencyCode = row.CurrencyCode
            });
        _lists = listed;
        // Selects by id from the extended list, so a stored list id always has a matching entry.
        _list = row.PriceListId is { } chosen ? listed.FirstOrDefault(option => option.Id == chosen) : null;
    }
    public int? RowId => _original.RowId;
    // A row read from the store carries its id; a row added in this session has none yet.
    public bool IsExisting => _original.RowId is not null;
    public bool IsPriceReadOnly => !_owner.CanEditPrices;
    // A stored row keeps its list, lot and colour; only its prices can change.
    public bool IsContextReadOnly => IsExisting || IsPriceReadOnly;
    public bool CanChooseList => !IsContextReadOnly;
    public IReadOnlyList<ArticleCatalogOption> PriceLists => _lists;
    public ArticleCatalogOption? SelectedPriceList
    {
        get => _list;
        // A change of all properties is raised because the CurrencyCode of a new row follows the
        // chosen list.
        set { if (IsContextReadOnly || ReferenceEquals(_list, value)) return; _list = value; Changed(string.Empty); _owner.EditChanged(); }
    }
    public string Lot { get => _lot; set { if (IsContextReadOnly || _lot == value) return; _lot = value; Changed(); _owner.EditChanged(); } }
    public string Color { get => _color; set { if (IsContextReadOnly || _color == value) return; _color = value; Changed(); _owner.EditChanged(); } }
    public string CurrencyCode => IsExisting ? (_original.CurrencyCode ?? "") : (_list?.CurrencyCode ?? "");
    public string Price1 { get => _p1; set => SetPrice(ref _p1, value, nameof(Price1)); }
    public string Price2 { get => _p2; set => SetPrice(ref _p2, value, nameof(Price2)); }
    public string Price3 { get => _p3; set => SetPrice(ref _p3, value, nameof(Price3)); }
    /// <summary>
    /// A row added in this session always counts as changed; a stored one only when a price text
    /// differs from its formatted original.
    /// </summary>
    internal bool IsChanged => !IsExisting || _p1 != Money(_original.Price1) || _p2 != Money(_original.Price2) || _p3 != Money(_original.Price3);

    /// <summary>
    /// Builds a copy of the original row; for a stored row only the prices can differ, and Parse
    /// may throw an ArgumentException that names the price.
    /// </summary>
    internal ArticlePriceEditRow Build() => _original with
    {
        PriceListId = IsExisting ? _original.PriceListId : _list?.Id,
        Lot = IsExisting ? _original.Lot : _lot,
        Color = IsExisting ? _original.Color : _color,
        CurrencyCode = IsExisting ? _original.CurrencyCode : _list?.CurrencyCode,
        Price1 = Parse(_p1, _original.Price1, "Preço 1"), Price2 = Parse(_p2, _original.Price2, "Preço 2"), Price3 = Parse(_p3, _original.Price3, "Preço 3")
    };

        private static decimal? Parse(string text, decimal? original, string name)
        {
            // A price whose stored value still shows as the edit text is
            // returned with its original value, so opening and saving never
            // alter it.
            if (text == Money(original)) return original;
            // A cleared price becomes null rather than zero.
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (ArticleEditorNumbers.TryDecimal(text, out var value)) return value;
            throw new ArgumentException(name + ": valor inválido; utilize a vírgula decimal.");
        }

    private void SetPrice(ref string field, string value, string name)
    {
        // Price edits depend only on the owner's price permission, so they stay open on stored
        // rows whose list, lot and colour are locked.
        if (IsPriceReadOnly || field == value) return;
        field = value; Changed(name); _owner.EditChanged();
    }
    internal void NotifyState() => Changed(string.Empty);
    /// <summary>
    /// Uses the same format as ArticleEditField, so untouched prices compare equal to their edit
    /// text and Parse returns them as stored.
    /// </summary>
    private static string Money(decimal? value) => value?.ToString("0.############################", CultureInfo.GetCultureInfo("pt-AO")) ?? "";
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
