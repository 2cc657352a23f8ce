// Host example: dotnet run --project example -- --urls http://127.0.0.1:5000
var app = await Example.ExampleHost.BuildAsync(args);
await app.RunAsync();
