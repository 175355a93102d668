// Usage: dotnet run --project example -- SERVER CONTROLLER key=value…
// Posts the values to the controller, then sends them as a query, and prints each reply.
using System;
using Newtonsoft.Json.Linq;
using SolneRo;

// The three handlers only print here, and the old-token check always answers false.
var client = new Backend(args[0],
    () => Console.WriteLine("token handler: the token would be refreshed here"),
    () => Console.WriteLine("due handler: the membership has expired"),
    () => { Console.WriteLine("old-token check: false"); return false; });
// Enum.Parse throws on a name FunctionAddress lacks, so only its member names are used as paths.
var path = Enum.Parse<FunctionAddress>(args[1]).ToString();
var values = new ApiParam();
foreach (var pair in args[2..])
{
    // A limit of 2 keeps any later '=' in the value. A pair without '=' makes kv[1] throw, and a
    // repeated key keeps its last value.
    var kv = pair.Split('=', 2);
    values[kv[0]] = kv[1];
}
Show("Post", () => client.Send(path, values));
Show("Get", () => client.Query(path, values));

// Catches ApiException before other exceptions so the server code is printed, and a failing Post
// still lets the Get run.
static void Show(string what, Func<JObject> call)
{
    try
    {
        Console.WriteLine($"{what}: {call()}");
    }
    catch (ApiException e)
    {
        Console.WriteLine($"{what}: ApiException {e.Code}: {e.Message}");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{what}: {e.GetType().Name}: {e.Message}");
    }
}

class Backend : ApiCall
{
    public Backend(string url, Action tokenErr, Action userDue, Func<bool> oldToken) : base(url, tokenErr, userDue, oldToken) { }
    public JObject Send(string path, ApiParam values) => Post<JObject>(path, values);
    public JObject Query(string path, ApiParam values) => Get<JObject>(path, values);
}
