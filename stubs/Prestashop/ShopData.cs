// Stand-in for a PrestaShop shop's webservice, written for this plugin's tests and example.
// The shop data file, and the list queries over its rows: filter, sort, limit, display and shop context.

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PrestashopStandIn;

/// <summary>The shop data file.</summary>
sealed class ShopData
{
    /// <summary>
    /// Loads the shop data file into tables of JSON rows and answers list queries over them. Rows
    /// outside the shop context drop out first; then each filter[field] narrows the rest, sort
    /// orders them and limit cuts them, in that order. Values compare as numbers, then as dates,
    /// and otherwise as text ignoring case. Images are generated rather than stored: their size
    /// comes from the named image type and their colour from the kind, object id and image id.
    /// </summary>
    public required string Key { get; init; }
    public required ISet<string> Denied { get; init; }
    public required IReadOnlyDictionary<string, Table> Tables { get; init; }
    public required IReadOnlyDictionary<string, ISet<long>> ObjectImages { get; init; }
    public required IReadOnlyDictionary<string, string> Files { get; init; }

    public string? Version => Tables.GetValueOrDefault("configurations")?.Rows
        .FirstOrDefault(row => Values.Text(row["name"]) == "PS_VERSION_DB") is { } row ? Values.Text(row["value"]) : null;

    public static ShopData Load(string path)
    {
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        var root = JsonNode.Parse(File.ReadAllText(path), documentOptions: options)?.AsObject()
                   ?? throw new InvalidDataException($"{path} holds no JSON object");

        return new ShopData
        {
            Key = Values.Text(root["key"]),
            Denied = (root["denied"]?.AsArray() ?? []).Select(Values.Text).ToHashSet(),
            Tables = (root["resources"]?.AsObject() ?? [])
                .ToDictionary(resource => resource.Key, resource => new Table(resource.Key, resource.Value!.AsArray())),
            ObjectImages = (root["images"]?.AsObject() ?? [])
                .ToDictionary(kind => kind.Key, kind => (ISet<long>)kind.Value!.AsArray().Select(id => Values.Long(id) ?? 0).ToHashSet()),
            Files = (root["files"]?.AsObject() ?? []).ToDictionary(file => file.Key, file => Values.Text(file.Value))
        };
    }

    /// <summary>Generated image bytes of an object that has this image in the data file.</summary>
    public byte[] Image(string kind, long objectId, long? imageId, string? typeName)
    {
        var (width, height) = ImageSize(kind, typeName);
        var owner = Tables.GetValueOrDefault(kind)?.Find(objectId);
        if (kind == "products" && owner is not null)
        {
            var imageIds = Values.AssociationIds(owner, "images").ToList();
            imageId ??= Values.Long(owner["id_default_image"]) ?? imageIds.FirstOrDefault();
            if (!imageIds.Contains(imageId.Value))
                throw new ApiException(404, ErrorCode.NoImage, $"Product {objectId} has no image {imageId}");
        }
        else if (owner is null || !ObjectImages.TryGetValue(kind, out var owners) || !owners.Contains(objectId))
        {
            throw new ApiException(404, ErrorCode.NoImage, $"There is no {kind} image for id {objectId}");
        }

        // A real shop serves stored files, but here the colour is derived from the ids, so an
        // image stays the same from run to run; each channel falls between 48 and 223. For
        // products, object 1, image 3: seed = 8·7919 + 104729 + 3·1299709 = 4067208, giving red
        // 48+24=72, green 48+53=101 and blue 48+131=179.
        var seed = (ulong)kind.Length * 7919 + (ulong)objectId * 104729 + (ulong)(imageId ?? 0) * 1299709;
        return Png.Solid(width, height, (byte)(48 + seed % 176), (byte)(48 + seed / 176 % 176), (byte)(48 + seed / 30976 % 176));
    }

    /// <summary>Id of the product that owns an image.</summary>
    public long? ProductOfImage(long imageId) => Tables.GetValueOrDefault("products")?.Rows
        .FirstOrDefault(row => Values.AssociationIds(row, "images").Contains(imageId)) is { } product ? Values.Long(product["id"]) : null;

    /// <summary>File of an attachment row: the stored content named by its "file" field.</summary>
    public (byte[] Bytes, string MimeType, string FileName) AttachmentFile(long id)
    {
        var row = Tables.GetValueOrDefault("attachments")?.Find(id)
                  ?? throw new ApiException(404, ErrorCode.UnknownObject, $"There is no attachment with id {id}");
        if (!Files.TryGetValue(Values.Text(row["file"]), out var content))
            throw new ApiException(404, ErrorCode.NoFile, $"No file is stored for attachment {id}");

        var mimeType = Values.Text(row["mime_type"]);
        return (Encoding.UTF8.GetBytes(content), mimeType.Length > 0 ? mimeType : "application/octet-stream", Values.Text(row["file_name"]));
    }

    // Original images are 200 px; a named image type must exist in image_types and apply to this kind.
    (int Width, int Height) ImageSize(string kind, string? typeName)
    {
        if (typeName is null)
            return (200, 200);

        var type = Tables.GetValueOrDefault("image_types")?.Rows
            .FirstOrDefault(row => Values.Text(row["name"]) == typeName && Values.Text(row[kind]) == "1");
        return type is null
            ? throw new ApiException(404, ErrorCode.NoImage, $"Image type \"{typeName}\" does not exist for {kind}")
            : ((int)(Values.Long(type["width"]) ?? 200), (int)(Values.Long(type["height"]) ?? 200));
    }
}

/// <summary>One resource of the data file: its rows and every field name they carry.</summary>
sealed class Table(string name, JsonArray rows)
{
    public string Name { get; } = name;
    public List<JsonObject> Rows { get; } = rows.Select(row => row!.AsObject()).ToList();
    public HashSet<string> Fields { get; } = rows.SelectMany(row => row!.AsObject().Select(field => field.Key)).Append("id").ToHashSet();

    /// <summary>Element name of one row: products → product, categories → category, addresses → address.</summary>
    public string Singular => Values.Singular(Name);

    public JsonObject? Find(long id) => Rows.FirstOrDefault(row => Values.Long(row["id"]) == id);
}

/// <summary>List queries as the webservice reads them from the query string.</summary>
static class Query
{
    static readonly Comparer<string> ValueOrder = Comparer<string>.Create(Values.Compare);

    // Shops and their URLs are listed whatever the shop context.
    static readonly string[] ShopWide = ["shops", "shop_urls"];

    public static IEnumerable<JsonObject> Select(Table table, IQueryCollection query, long? shopId)
    {
        IEnumerable<JsonObject> rows = table.Rows.Where(row => InShop(table, row, shopId));
        foreach (var (key, value) in query)
        {
            if (!key.StartsWith("filter[", StringComparison.Ordinal) || !key.EndsWith(']'))
                continue;

            var field = Require(table, key[7..^1], ErrorCode.UnknownFilter, "filter");
            var spec = value.ToString();
            if (spec.Length > 0)
                rows = rows.Where(row => Matches(row[field], spec));
        }

        return Limit(Sort(rows, table, query["sort"]), query["limit"]);
    }

    /// <summary>Fields to show: null for all (display=full); only "id" when display is not given.</summary>
    public static ISet<string>? Display(Table table, string? display)
    {
        if (string.IsNullOrEmpty(display))
            return new HashSet<string> { "id" };
        if (display == "full")
            return null;

        return display.Trim('[', ']').Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(field => Require(table, field, ErrorCode.UnknownDisplay, "display"))
            .ToHashSet();
    }

    /// <summary>In a shop context, rows of another shop are left out; id_shop 0 or empty means every shop.</summary>
    public static bool InShop(Table table, JsonObject row, long? shopId)
    {
        if (shopId is null || ShopWide.Contains(table.Name) || !row.TryGetPropertyValue("id_shop", out var node))
            return true;

        var id = Values.Long(node) ?? 0;
        return id == 0 || id == shopId;
    }

    /// <summary>
    /// Filter values: [a|b|c] any of, [from,to] interval, %v% contains, v% / [v]% begins with,
    /// %v / %[v] ends with, v or [v] equals. Multilingual fields match on any language.
    /// </summary>
    public static bool Matches(JsonNode? node, string spec)
    {
        var texts = Values.Texts(node).ToList();
        var endsWith = spec.Length > 1 && spec[0] == '%';
        var startsWith = spec.Length > 1 && spec[^1] == '%';
        if (endsWith || startsWith)
        {
            var part = Unbracket(spec[(endsWith ? 1 : 0)..^(startsWith ? 1 : 0)]);
            return texts.Any(text => endsWith && startsWith ? text.Contains(part, StringComparison.OrdinalIgnoreCase)
                : endsWith ? text.EndsWith(part, StringComparison.OrdinalIgnoreCase)
                : text.StartsWith(part, StringComparison.OrdinalIgnoreCase));
        }

        var inner = Unbracket(spec);
        if (inner != spec && inner.Contains('|'))
            return inner.Split('|').Any(choice => texts.Any(text => Values.Compare(text, choice) == 0));

        if (inner != spec && inner.Contains(','))
        {
            var bounds = inner.Split(',', 2);
            return texts.Any(text => Values.Compare(text, bounds[0]) >= 0 && Values.Compare(text, bounds[1]) <= 0);
        }

        return texts.Any(text => Values.Compare(text, inner) == 0);
    }

    // sort=[field_ASC,other_DESC] or field_ASC
    static IEnumerable<JsonObject> Sort(IEnumerable<JsonObject> rows, Table table, string? sort)
    {
        if (string.IsNullOrEmpty(sort))
            return rows;

        IOrderedEnumerable<JsonObject>? sorted = null;
        foreach (var part in sort.Trim('[', ']').Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var cut = part.LastIndexOf('_');
            var direction = cut > 0 ? part[(cut + 1)..].ToUpperInvariant() : string.Empty;
            if (direction is not ("ASC" or "DESC"))
                throw new ApiException(400, ErrorCode.BadSort, $"Sort by \"{part}\": write field_ASC or field_DESC");

            var field = Require(table, part[..cut], ErrorCode.BadSort, "sort");
            Func<JsonObject, string> key = row => Values.Texts(row[field]).First();
            sorted = (sorted, direction) switch
            {
                (null, "ASC") => rows.OrderBy(key, ValueOrder),
                (null, _) => rows.OrderByDescending(key, ValueOrder),
                (_, "ASC") => sorted.ThenBy(key, ValueOrder),
                _ => sorted.ThenByDescending(key, ValueOrder)
            };
        }

        return sorted ?? rows;
    }

    // limit=n or limit=offset,n
    static IEnumerable<JsonObject> Limit(IEnumerable<JsonObject> rows, string? limit)
    {
        if (string.IsNullOrEmpty(limit))
            return rows;

        var numbers = limit.Split(',').Select(part => int.TryParse(part.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : -1).ToArray();
        if (numbers.Length > 2 || numbers.Any(number => number < 0))
            throw new ApiException(400, ErrorCode.BadLimit, $"Limit \"{limit}\": write n or offset,n");

        return numbers.Length == 1 ? rows.Take(numbers[0]) : rows.Skip(numbers[0]).Take(numbers[1]);
    }

    static string Require(Table table, string field, int code, string what) =>
        table.Fields.Contains(field)
            ? field
            : throw new ApiException(400, code, $"The {what} field \"{field}\" does not exist for resource \"{table.Name}\"");

    static string Unbracket(string text) => text.Length >= 2 && text[0] == '[' && text[^1] == ']' ? text[1..^1] : text;
}

/// <summary>Reading values as PrestaShop writes them: mostly strings, ids as numbers.</summary>
static class Values
{
    static readonly string[] DateFormats = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd"];

    public static string Text(JsonNode? node) => node switch
    {
        null => string.Empty,
        JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>(),
        _ => node.ToJsonString()
    };

    /// <summary>The text of a value; every language of a multilingual value.</summary>
    public static IEnumerable<string> Texts(JsonNode? node) => node is JsonArray { Count: > 0 } entries
        ? entries.Select(entry => entry is JsonObject language ? Text(language["value"]) : Text(entry))
        : [Text(node)];

    public static long? Long(JsonNode? node) =>
        long.TryParse(Text(node), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : null;

    /// <summary>Ids under row.association.&lt;name&gt;: objects with an "id", or bare ids.</summary>
    public static IEnumerable<long> AssociationIds(JsonObject row, string name) =>
        (row["association"] as JsonObject)?[name] is JsonArray items
            ? items.Select(item => Long(item is JsonObject entry ? entry["id"] : item) ?? 0)
            : [];

    /// <summary>Numbers compare as numbers, yyyy-MM-dd[ HH:mm:ss] dates as dates, the rest as text ignoring case.</summary>
    public static int Compare(string? left, string? right)
    {
        left ??= string.Empty;
        right ??= string.Empty;
        if (decimal.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var leftNumber) &&
            decimal.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rightNumber))
            return leftNumber.CompareTo(rightNumber);

        if (DateTime.TryParseExact(left, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var leftDate) &&
            DateTime.TryParseExact(right, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var rightDate))
            return leftDate.CompareTo(rightDate);

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    public static string Singular(string plural) => plural switch
    {
        "cms" => "cms",
        _ when plural.EndsWith("ies", StringComparison.Ordinal) => plural[..^3] + "y",
        _ when plural.EndsWith("sses", StringComparison.Ordinal) || plural.EndsWith("xes", StringComparison.Ordinal) => plural[..^2],
        _ when plural.EndsWith('s') => plural[..^1],
        _ => plural
    };
}
