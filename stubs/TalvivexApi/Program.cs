// Stand-in for the Talvivex web API: not the real service. Start it with
//   dotnet run --project stubs/TalvivexApi -- --urls http://127.0.0.1:5080
// and point the app's apiBaseURL setting at that address.
Talvivex.Stubs.Api.TalvivexApiHost.Create(args).Run();
