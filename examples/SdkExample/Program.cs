// The SDK example: reads a database's capabilities and one class from the running Host, signed in
// with the Host's sign-in cookie.
//   dotnet run --project examples/SdkExample -- <base-url> <database> <class-id> <cookie-name=value>
using System.Globalization;
using System.Net;
using TorvoTia.LegacyApi.Sdk;

// IndexOf returning -1 (no '=') or 0 (empty cookie name) fails the check; the class id may carry a
// leading sign and is parsed with the invariant culture.
if (args.Length != 4 || args[3].IndexOf('=') is < 1 ||
    !int.TryParse(args[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var classId))
{
    Console.Error.WriteLine("usage: SdkExample <base-url> <database> <class-id> <cookie-name=value>");
    return 2;
}
var baseAddress = new Uri(args[0]);
var cookies = new CookieContainer();
var separator = args[3].IndexOf('=');
// Splitting at the first '=' lets the value itself contain '='. For example, auth=a=b gives name
// auth and value a=b.
cookies.Add(baseAddress, new Cookie(args[3][..separator], args[3][(separator + 1)..]));
// The cookie container on the handler attaches the sign-in cookie to every request sent to the
// base address.
using var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = baseAddress };
var client = new LegacyApiClient(http);
try
{
    var capabilities = (await client.GetCapabilitiesAsync(args[1])).Value;
    Console.WriteLine($"{capabilities.Database}: adapter {capabilities.AdapterVersion}, status {capabilities.Status}");
    var model = (await client.GetClassAsync(args[1], classId)).Value;
    Console.WriteLine($"class {model.Id} {model.Name}, model revision {model.ModelRevision}");
    foreach (var field in model.Fields)
        Console.WriteLine($"  {field.Name}: {field.Type}{(field.Nullable ? ", nullable" : "")}");
    return 0;
}
catch (LegacyApiRequestException failure)
{
    // StatusCode is cast to int? so that a missing status prints as an empty value inside the
    // parentheses.
    Console.Error.WriteLine($"{failure.Code} (HTTP {(int?)failure.StatusCode}), trace {failure.TraceId}");
    return 1;
}
catch (HttpRequestException failure)
{
    Console.Error.WriteLine(failure.Message);
    return 1;
}
