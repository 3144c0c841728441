// Stand-in for the school's online services. It is not the real service: it serves only the routes
// the launcher's own clients call, computed from the files of the data folder given as the first
// argument (a copy of the sample in data/ by default). Start: dotnet run --project
// stubs/SchoolServices -- --urls http://127.0.0.1:5080
using SchoolServices;

var dataDirectory = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal)
    ? args[0]
    : Path.Combine(AppContext.BaseDirectory, "school-data");
var app = SchoolServicesApp.Create(dataDirectory, args.SkipWhile(argument => !argument.StartsWith("--", StringComparison.Ordinal)).ToArray());
app.Run();
