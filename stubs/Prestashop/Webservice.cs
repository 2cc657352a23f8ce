// Stand-in for a PrestaShop shop's webservice, written for this plugin's tests and example.
// Request handling: the webservice key, the shop context and the URL shapes served.
//
// Webservice (key as Basic user name or ws_key=; "/api" may be followed by "/" or directly by the resource):
//   /api                                              resource list (XML)
//   /api/<resource>                                   rows; display, filter[field], sort, limit, id_shop, output_format=JSON
//   /api/<resource>/<id>                              one row
//   /api/attachments/<id>, /api/attachments/file/<id> attachment file (the row itself with output_format=JSON)
//   /api/images/products/<id>[/<imageId>[/<type>]]    product image (the default image without an image id)
//   /api/images/<categories|manufacturers|suppliers>/<id>[/<type>]
// Storefront images (no key):
//   /<imageId>-<type>/<rewrite>.jpg, /c/<id>-<type>/<rewrite>.jpg, /img/m/<id>.jpg, /img/su/<id>.jpg

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Net.Http.Headers;

namespace PrestashopStandIn;

/// <summary>Error codes of the error bodies. The plugin's client gives meaning to 21/26 (resource denied),
/// 61 (no file stored) and 999 (shop not found); the others only need to differ from those.</summary>
static class ErrorCode
{
    /// <summary>
    /// Only GET passes in this stub: any other method gives 405. The PrestaShop webservice also
    /// serves HEAD, POST, PUT and DELETE on resources the key allows.
    /// </summary>
    public const int MethodNotAllowed = 2;
    public const int UnknownResource = 16;
    public const int EmptyKey = 17;
    public const int WrongKey = 18;
    public const int Denied = 26;
    public const int BadId = 30;
    public const int UnknownFilter = 32;
    public const int UnknownDisplay = 33;
    public const int BadSort = 34;
    public const int BadLimit = 35;
    public const int UnknownObject = 60;
    public const int NoFile = 61;
    public const int NoImage = 66;
    public const int UnknownShop = 999;
}

/// <summary>A webservice error: HTTP status, error code and message.</summary>
sealed class ApiException(int status, int code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public int Code { get; } = code;
}

sealed partial class Webservice(ShopData shop)
{
    public async Task HandleAsync(HttpContext http)
    {
        var request = http.Request;
        var path = request.Path.Value ?? "/";
        var api = path.StartsWith("/api", StringComparison.Ordinal);
        var segments = (api ? path[4..] : path).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var json = string.Equals(request.Query["output_format"], "JSON", StringComparison.OrdinalIgnoreCase)
                   && segments.FirstOrDefault() != "images";

        http.Response.Headers["X-Powered-By"] = "PrestaShop Webservice";
        if (shop.Version is { } version)
            http.Response.Headers["PSWS-Version"] = version;

        try
        {
            if (!HttpMethods.IsGet(request.Method))
                throw new ApiException(405, ErrorCode.MethodNotAllowed, $"Method {request.Method} is not allowed, this webservice only reads");

            if (!api)
            {
                await StorefrontImageAsync(http, path);
                return;
            }

            Authenticate(request);
            var shopId = ShopContext(request);
            var apiUrl = $"{request.Scheme}://{request.Host}{request.PathBase}/api/";
            if (segments.Length == 0)
                await Output.RootAsync(http, shop, apiUrl);
            else if (shop.Denied.Contains(segments[0]))
                throw new ApiException(401, ErrorCode.Denied, $"Resource of type \"{segments[0]}\" is not allowed with this authentication key");
            else if (segments[0] == "images")
                await ImageAsync(http, segments[1..]);
            else
                await ResourceAsync(http, segments, shopId, json, apiUrl);
        }
        catch (ApiException error) when (api)
        {
            await Output.ErrorAsync(http, error, json);
        }
        catch (ApiException error)
        {
            await Output.WriteAsync(http, error.Status, "text/html; charset=utf-8",
                $"<!DOCTYPE html><html><head><title>{error.Status}</title></head><body><h1>{error.Message}</h1></body></html>");
        }
    }

    void Authenticate(HttpRequest request)
    {
        var keys = new List<string> { request.Query["ws_key"].ToString() };
        var header = request.Headers.Authorization.ToString();
        if (header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                keys.Add(Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())).Split(':')[0]);
            }
            catch (FormatException)
            {
                keys.Add(header);
            }
        }

        keys.RemoveAll(string.IsNullOrEmpty);
        if (keys.Count == 0)
            throw new ApiException(401, ErrorCode.EmptyKey, "Authentication key is empty");
        if (!keys.Contains(shop.Key))
            throw new ApiException(401, ErrorCode.WrongKey, "Authentication key is not valid");
    }

    long? ShopContext(HttpRequest request)
    {
        var text = request.Query["id_shop"].ToString();
        if (text.Length == 0)
            return null;

        return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id) && shop.Tables.GetValueOrDefault("shops")?.Find(id) is not null
            ? id
            : throw new ApiException(404, ErrorCode.UnknownShop, $"Shop with id {text} was not found");
    }

    async Task ResourceAsync(HttpContext http, string[] segments, long? shopId, bool json, string apiUrl)
    {
        var name = segments[0];
        var table = shop.Tables.GetValueOrDefault(name)
                    ?? throw new ApiException(404, ErrorCode.UnknownResource, $"Resource of type \"{name}\" does not exist");
        var query = http.Request.Query;

        if (name == "attachments" && (segments is [_, "file", _] || segments.Length == 2 && !json))
        {
            var (bytes, mimeType, fileName) = shop.AttachmentFile(Id(segments[^1]));
            var disposition = new ContentDispositionHeaderValue("attachment");
            disposition.SetHttpFileName(fileName);
            http.Response.Headers.ContentDisposition = disposition.ToString();
            await Output.WriteAsync(http, 200, mimeType, bytes);
        }
        else if (segments.Length == 1)
        {
            var rows = Query.Select(table, query, shopId).ToList();
            await Output.ListAsync(http, table, rows, Query.Display(table, query["display"]), json, apiUrl);
        }
        else if (segments.Length == 2)
        {
            var id = Id(segments[1]);
            var row = table.Find(id) is { } found && Query.InShop(table, found, shopId)
                ? found
                : throw new ApiException(404, ErrorCode.UnknownObject, $"There is no {table.Singular} with id {id}");
            var display = query["display"].ToString();
            await Output.ItemAsync(http, table, row, display.Length == 0 ? null : Query.Display(table, display), json);
        }
        else
        {
            throw new ApiException(404, ErrorCode.UnknownResource, $"Nothing is served at {http.Request.Path}");
        }
    }

    Task ImageAsync(HttpContext http, string[] parts)
    {
        // products/<id>[/<imageId>[/<type>]]; other kinds have one image per object: <kind>/<id>[/<type>]
        var products = parts.FirstOrDefault() == "products";
        if (parts.Length < 2 || parts.Length > (products ? 4 : 3))
            throw new ApiException(404, ErrorCode.NoImage, "Ask images/<kind>/<id>, e.g. images/products/1/2/home_default");

        long? imageId = products && parts.Length > 2 ? Id(parts[2]) : null;
        var typeName = parts.Length > (products ? 3 : 2) ? parts[^1] : null;
        // Images are always sent as image/png here, whatever kind or type is asked for. A
        // PrestaShop shop sends each image file in the format it was stored in.
        return Output.WriteAsync(http, 200, "image/png", shop.Image(parts[0], Id(parts[1]), imageId, typeName));
    }

    Task StorefrontImageAsync(HttpContext http, string path)
    {
        byte[] image;
        if (ProductImagePath().Match(path) is { Success: true } product)
        {
            var imageId = Id(product.Groups[1].Value);
            var productId = shop.ProductOfImage(imageId) ?? throw new ApiException(404, ErrorCode.NoImage, $"There is no product image {imageId}");
            image = shop.Image("products", productId, imageId, product.Groups[2].Value);
        }
        else if (CategoryImagePath().Match(path) is { Success: true } category)
            image = shop.Image("categories", Id(category.Groups[1].Value), null, category.Groups[2].Value);
        else if (BrandImagePath().Match(path) is { Success: true } brand)
            image = shop.Image(brand.Groups[1].Value == "m" ? "manufacturers" : "suppliers", Id(brand.Groups[2].Value), null, null);
        else
            throw new ApiException(404, 0, "Page not found");

        return Output.WriteAsync(http, 200, "image/png", image);
    }

    static long Id(string text) =>
        long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            ? id
            : throw new ApiException(400, ErrorCode.BadId, $"Id \"{text}\" is not a number");

    [GeneratedRegex(@"^/(\d+)-([\w-]+)/[^/]+\.jpg$")]
    private static partial Regex ProductImagePath();

    [GeneratedRegex(@"^/c/(\d+)-([\w-]+)/[^/]+\.jpg$")]
    private static partial Regex CategoryImagePath();

    [GeneratedRegex(@"^/img/(m|su)/(\d+)\.jpg$")]
    private static partial Regex BrandImagePath();
}
