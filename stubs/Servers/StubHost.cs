// Hosts the stand-ins on a loopback address: the data hub at /{installation}/api/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.Servers
{
    public class StubHost
    {
        public string Url { get; private set; }
        public Hub Hub { get; private set; }
        public WebApplication App { get; private set; }

        public static StubHost Start(string url, string installationFile)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            var host = new StubHost { Url = url, Hub = new Hub(installationFile) };
            host.App = builder.Build();
            host.MapHub();
            host.App.StartAsync().GetAwaiter().GetResult();
            return host;
        }

        public void WaitForShutdown()
        {
            App.WaitForShutdown();
        }

        public void Stop()
        {
            App.StopAsync().GetAwaiter().GetResult();
        }

        private void MapHub()
        {
            string api = "/" + Hub.InstallationID + "/api/";
            App.MapGet(api + "definitions", () => Json(Hub.Definitions()));
            App.MapGet(api + "model", (Guid client) => Json(Hub.Model(client)));
            App.MapGet(api + "deleted", () => Json(Hub.Deleted()));
            App.MapGet(api + "changes", (Guid client) => Json(Hub.Poll(client)));
            App.MapPost(api + "changes", async (HttpRequest request) =>
            {
                Hub.Change(JObject.Parse(await Body(request)));
                return Results.Ok();
            });
            App.MapPost(api + "merged", async (Guid client, HttpRequest request) =>
            {
                Hub.Merged(client, JsonConvert.DeserializeObject<List<Guid>>(await Body(request)));
                return Results.Ok();
            });
            App.MapPost(api + "saved", async (HttpRequest request) =>
            {
                Hub.Saved(JsonConvert.DeserializeObject<List<Guid>>(await Body(request)));
                return Results.Ok();
            });
        }

        private static IResult Json(JToken token)
        {
            return Results.Text(token.ToString(Formatting.None), "application/json");
        }

        private static async Task<string> Body(HttpRequest request)
        {
            using (var reader = new StreamReader(request.Body))
                return await reader.ReadToEndAsync();
        }
    }
}
