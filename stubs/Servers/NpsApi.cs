// Stand-in for the NPS survey API: people.json registers a person by e-mail and answers 200 with
// the person's id; survey_responses.json records an answer of a known person and answers 201.
// A request without basic authorization, without an e-mail address, or for an unknown person is
// refused as the real API would.
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Stubs.Servers
{
    public class NpsApi
    {
        private readonly Dictionary<string, string> _people = new Dictionary<string, string>();

        public List<(string Person, int Score, string Comment)> Responses { get; } = new List<(string, int, string)>();

        public IResult People(HttpRequest request)
        {
            if (!Authorized(request))
                return Results.Unauthorized();
            string email = request.Form["email"];
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
                return Refused("email is invalid");
            lock (_people)
            {
                if (!_people.ContainsKey(email))
                    _people[email] = (_people.Count + 1).ToString();
                return Results.Text(new JObject { ["id"] = _people[email], ["email"] = email }.ToString(), "application/json", null, 200);
            }
        }

        public IResult SurveyResponses(HttpRequest request)
        {
            if (!Authorized(request))
                return Results.Unauthorized();
            string person = request.Form["person"];
            lock (_people)
            {
                if (!_people.ContainsValue(person ?? "") || !int.TryParse(request.Form["score"], out int score) || score < 0 || score > 10)
                    return Refused("person or score is invalid");
                Responses.Add((person, score, request.Form["comment"]));
                return Results.Text(new JObject { ["person"] = person, ["score"] = score }.ToString(), "application/json", null, 201);
            }
        }

        private static bool Authorized(HttpRequest request)
        {
            return request.Headers.Authorization.ToString().StartsWith("Basic ", StringComparison.Ordinal);
        }

        private static IResult Refused(string message)
        {
            return Results.Text(new JObject { ["status"] = 422, ["message"] = message }.ToString(), "application/json", null, 422);
        }
    }
}
