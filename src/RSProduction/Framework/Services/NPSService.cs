/*
 * Uploads locally stored NPS items not yet sent: for each it creates a person from the email,
 * posts a survey response with that person's id, score and comment, and marks and saves the item
 * only when that post returns Created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using ALNEVIO.RSProduction.Framework.Data.Model;
using Newtonsoft.Json;

namespace ALNEVIO.RSProduction.Framework.Services
{
public class NPSService : INPSService
    {
        /// <summary>
        /// Static, so all instances share it, and each constructor call resets its Authorization
        /// header.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        private IDataModel model;
        private readonly string apiAddress = (string)ALNEVIO.RSProduction.Framework.UI.Model.Environment.Current.Settings.NPSApiAddress;

        public NPSService(IDataModel model)
        {
            this.model = model;
            byte[] authBytes = Encoding.UTF8.GetBytes("YOUR_DELIGHTED_API_KEY");
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authBytes));

        }


        /// <summary>
        /// Returns void, so callers cannot await it; any exception ends the loop in the empty
        /// catch, leaving the remaining items unsent.
        /// </summary>
        public async void SendNPSItemsToApi()
        {
            try
            {
                // Only items whose SentToServer is false are taken, so a repeated call skips
                // confirmed items.
                foreach (dynamic npsItem in model.GetItems(DataRepositoryShared.RSEntityTypes.RSNpsItem, true).Where(x => !((dynamic)x).SentToServer)) {
                    Dictionary<string, string> personFields = new Dictionary<string, string>();
                    personFields.Add("email", npsItem.Email);
                    personFields.Add("send", "false");
                    var personContent = new FormUrlEncodedContent(personFields);
                    var response = await client.PostAsync(apiAddress + "people.json", personContent);

                    // Any status other than 200 skips this item unmarked, so a later call tries it
                    // again.
                    if (response.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        var createResponse = await response.Content.ReadAsAsync<CreateNPSUserResponse>();
                        
                        Dictionary<string, string> answerFields = new Dictionary<string, string>();
                        answerFields.Add("person", createResponse.ID);
                        answerFields.Add("score", npsItem.Score.ToString());
                        answerFields.Add("comment", npsItem.Comment);

                        var answerContent = new FormUrlEncodedContent(answerFields);
                        response = await client.PostAsync(apiAddress + "survey_responses.json", answerContent);
                                                
                        // Without 201 the item stays unsent even though its person was already
                        // created.
                        if(response.StatusCode == System.Net.HttpStatusCode.Created)
                        {
                            npsItem.SentToServer = true;
                            model.Save(npsItem);
                        }    
                    }        
                }        
            }
            catch (Exception)
            {
            }
            
        }
    }
}
