// Hosts the stand-ins on a loopback address: the data hub at /{installation}/api/ with its
// time-series webhooks, and the NPS survey API at /nps/v1/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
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
        public TimeSeries TimeSeries { get; } = new TimeSeries();
        public NpsApi Nps { get; } = new NpsApi();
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
            App.MapPost(api + "webhook/", async (HttpRequest request) =>
            {
                string user = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("*RS TimeSeries generated user id " + Hub.InstallationID))).ToString();
                if (request.Headers.Authorization.ToString() != "Bearer " + user)
                    return Results.Unauthorized();
                var result = TimeSeries.Call(JObject.Parse(await Body(request)));
                return result == null ? Results.NotFound() : Json(result);
            });
            App.MapPost("/nps/v1/people.json", (HttpRequest request) => Nps.People(request));
            App.MapPost("/nps/v1/survey_responses.json", (HttpRequest request) => Nps.SurveyResponses(request));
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
