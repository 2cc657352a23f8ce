// Stand-in for a PrestaShop shop's webservice, written for this plugin's tests and example.
// Response bodies: JSON and XML rows, the resource list, error bodies and generated PNG images.

using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace PrestashopStandIn;

/// <summary>
/// Builds every response body in full, then writes it. The resource list, lists and single rows
/// come out as JSON or XML, and so do error bodies. Each body is held as a string or byte array;
/// WriteAsync then sets the status, the content type and the exact content length before writing
/// it. XML bodies are wrapped in a prestashop element that declares the xlink namespace, and every
/// scalar value goes into CDATA. Images are solid-colour PNGs built by hand: a filter byte of 0
/// starts each row, the pixel data is zlib-deflated, and the IHDR, IDAT and IEND chunks each end
/// with a CRC-32.
/// </summary>
static class Output
{
    const string JsonType = "application/json; charset=utf-8";
    const string XmlType = "text/xml; charset=utf-8";
    static readonly XNamespace Xlink = "http://www.w3.org/1999/xlink";
    static readonly JsonWriterOptions JsonOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The resource list as the plugin's client reads it: &lt;resources href="…"&gt; with one element per
    /// resource; get_fields="full" marks the resources the key may read.
    /// </summary>
    public static Task RootAsync(HttpContext http, ShopData shop, string apiUrl)
    {
        var names = shop.Tables.Keys.Append("images").Concat(shop.Denied).Distinct().Order(StringComparer.Ordinal);
        var resources = new XElement("resources", new XAttribute("href", apiUrl),
            names.Select(name => new XElement(name,
                new XAttribute(Xlink + "href", apiUrl + name),
                new XAttribute("get", shop.Denied.Contains(name) ? "false" : "true"),
                shop.Denied.Contains(name) ? null : new XAttribute("get_fields", "full"))));
        return WriteAsync(http, 200, XmlType, Xml(resources));
    }

    /// <summary>{"products":[…]} (or [] when no row matches), or &lt;products&gt;&lt;product …/&gt;&lt;/products&gt;.</summary>
    public static Task ListAsync(HttpContext http, Table table, IList<JsonObject> rows, ISet<string>? fields, bool json, string apiUrl)
    {
        if (json)
        {
            return WriteAsync(http, 200, JsonType, rows.Count == 0 ? "[]" : Json(writer =>
            {
                writer.WriteStartObject();
                writer.WriteStartArray(table.Name);
                foreach (var row in rows)
                    WriteRow(writer, row, fields);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }));
        }

        var idsOnly = fields is { Count: 1 } && fields.Contains("id");
        return WriteAsync(http, 200, XmlType, Xml(new XElement(table.Name, rows.Select(row => idsOnly
            ? new XElement(table.Singular, new XAttribute("id", Values.Text(row["id"])),
                new XAttribute(Xlink + "href", $"{apiUrl}{table.Name}/{Values.Text(row["id"])}"))
            : RowXml(table.Singular, row, fields)))));
    }

    /// <summary>{"product":{…}} or &lt;product&gt;…&lt;/product&gt;.</summary>
    public static Task ItemAsync(HttpContext http, Table table, JsonObject row, ISet<string>? fields, bool json) => json
        ? WriteAsync(http, 200, JsonType, Json(writer =>
        {
            writer.WriteStartObject();
            writer.WritePropertyName(table.Singular);
            WriteRow(writer, row, fields);
            writer.WriteEndObject();
        }))
        : WriteAsync(http, 200, XmlType, Xml(RowXml(table.Singular, row, fields)));

    /// <summary>
    /// {"errors":[{"code":…,"message":…}]} with output_format=JSON, else XML. The XML keeps code and message
    /// directly under &lt;errors&gt;, where the plugin's client and file downloader read them.
    /// </summary>
    public static Task ErrorAsync(HttpContext http, ApiException error, bool json)
    {
        if (error.Status == 401 && error.Code != ErrorCode.Denied)
            http.Response.Headers.WWWAuthenticate = "Basic realm=\"PrestaShop Webservice: give the webservice key as user name, no password\"";

        return json
            ? WriteAsync(http, error.Status, JsonType, Json(writer =>
            {
                writer.WriteStartObject();
                writer.WriteStartArray("errors");
                writer.WriteStartObject();
                writer.WriteNumber("code", error.Code);
                writer.WriteString("message", error.Message);
                writer.WriteEndObject();
                writer.WriteEndArray();
                writer.WriteEndObject();
            }))
            : WriteAsync(http, error.Status, XmlType, Xml(new XElement("errors",
                new XElement("code", new XCData(error.Code.ToString(CultureInfo.InvariantCulture))),
                new XElement("message", new XCData(error.Message)))));
    }

    public static Task WriteAsync(HttpContext http, int status, string contentType, string body) =>
        WriteAsync(http, status, contentType, Encoding.UTF8.GetBytes(body));

    public static async Task WriteAsync(HttpContext http, int status, string contentType, byte[] body)
    {
        http.Response.StatusCode = status;
        http.Response.ContentType = contentType;
        http.Response.ContentLength = body.Length;
        await http.Response.Body.WriteAsync(body);
    }

    static void WriteRow(Utf8JsonWriter writer, JsonObject row, ISet<string>? fields)
    {
        writer.WriteStartObject();
        foreach (var (name, value) in row.Where(field => fields is null || fields.Contains(field.Key)))
        {
            writer.WritePropertyName(name);
            if (value is null)
                writer.WriteNullValue();
            else
                value.WriteTo(writer);
        }
        writer.WriteEndObject();
    }

    static string Json(Action<Utf8JsonWriter> write)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, JsonOptions))
            write(writer);
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    static string Xml(XElement content) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + new XElement("prestashop", new XAttribute(XNamespace.Xmlns + "xlink", Xlink), content);

    static XElement RowXml(string name, JsonObject row, ISet<string>? fields) =>
        new(name, row.Where(field => fields is null || fields.Contains(field.Key)).Select(field => NodeXml(field.Key, field.Value)));

    // Objects become child elements, multilingual values <language id="…">, other arrays one element per item.
    static XElement NodeXml(string name, JsonNode? node) => node switch
    {
        JsonObject entries => new XElement(name, entries.Select(entry => NodeXml(entry.Key, entry.Value))),
        JsonArray { Count: > 0 } languages when languages.All(item => item is JsonObject { Count: 2 } entry && entry.ContainsKey("id") && entry.ContainsKey("value")) =>
            new XElement(name, languages.Select(language => new XElement("language",
                new XAttribute("id", Values.Text(language!["id"])), new XCData(Values.Text(language["value"]))))),
        JsonArray items => new XElement(name, items.Select(item => NodeXml(Values.Singular(name), item))),
        null => new XElement(name),
        _ => new XElement(name, new XCData(Values.Text(node)))
    };
}

/// <summary>Small PNG images of one colour.</summary>
static class Png
{
    public static byte[] Solid(int width, int height, byte red, byte green, byte blue)
    {
        var stride = 1 + width * 3;
        var pixels = new byte[stride * height];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var at = y * stride + 1 + x * 3;
            (pixels[at], pixels[at + 1], pixels[at + 2]) = (red, green, blue);
        }

        using var deflated = new MemoryStream();
        using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(pixels);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bits per channel
        header[9] = 2; // RGB

        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", deflated.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc(typed));
        png.Write(number);
    }

    static uint Crc(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
