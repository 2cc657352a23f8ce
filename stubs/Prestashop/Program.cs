// Stand-in for a PrestaShop shop's webservice, written for this plugin's tests and example.
//
// Start:  dotnet run --project stubs/Prestashop -- --urls http://127.0.0.1:8080 [--ShopFile path/to/shop.json]
//
// Every answer is computed from the shop data file (shop.json beside the program, or the file named
// by the ShopFile setting). The file holds the webservice key ("key"), the resources the key may not
// read ("denied"), which categories, manufacturers and suppliers have an image ("images"), the
// attachment file contents by their stored file name ("files") and the rows of every resource
// ("resources"), written with PrestaShop's JSON conventions: ids as numbers, other values as strings,
// multilingual values as [{"id":"1","value":"..."}].
//
// Where the plugin reads names of its own, the data file follows the plugin:
// - associations sit under "association" (the plugin reads row.association.<name>; PrestaShop writes "associations");
// - order slips are the resource "order_slips" with the association "order_slip_detail";
// - CMS pages carry the camelCase fields the CMS import reads (title, seoUrl, metaTitle, content, displayOrder, ...);
// - attachments carry "mime_type", customer and order messages "is_private", customer messages "id_order".
//
// URL shapes: see Webservice.cs. Errors: see ErrorCode in Webservice.cs.

using PrestashopStandIn;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var shopFile = Path.GetFullPath(app.Configuration["ShopFile"] ?? Path.Combine(AppContext.BaseDirectory, "shop.json"));
app.Run(new Webservice(ShopData.Load(shopFile)).HandleAsync);
app.Run();

/// <summary>Entry point, public so a test host can start the stand-in in process.</summary>
public partial class Program
{
}
