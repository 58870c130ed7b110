// Backend stand-in: entry point of the stand-in for the Doberman API server.
// dotnet run --project stubs/Api -- --urls http://127.0.0.1:5080
await (await DalroTo.Api.Backend.StartAsync(args)).App.WaitForShutdownAsync();
