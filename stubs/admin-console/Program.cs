// Stands in for the admin console (src/BelteRia.AdminConsole), a WPF program that builds here and runs only on Windows.
// It sends one admin request, written as the channel's own JSON (for example
// {"$type":"list-resources"}), through AdminChannelClient on this machine's admin pipe, and prints
// the service's answer as JSON.
using System.Text.Json;
using BelteRia.Contracts.Admin;

if (args.Length != 1)
{
    Console.Error.WriteLine("""usage: admin-console '{"$type":"get-service-info"}'""");
    return 2;
}

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };
var request = JsonSerializer.Deserialize<AdminRequest>(args[0], json)
    ?? throw new JsonException("The request is empty.");
var response = await new AdminChannelClient(".", pipeName: null).SendAsync(request);
Console.WriteLine(JsonSerializer.Serialize(response, json));
return response is AdminErrorResponse ? 1 : 0;
