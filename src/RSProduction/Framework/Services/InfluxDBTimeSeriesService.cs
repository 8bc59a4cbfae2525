/*
 * Writes time-series points to an InfluxDB v2 HTTP API and sends Flux queries to it, over one
 * lazily created HttpClient that carries the API token. A write turns each DataLogValue into a
 * line-protocol line: the first dimension is the measurement and the remaining dimension pairs
 * become tags. The lines are posted as one body, and the synchronous variants block on the task
 * and turn a non-success status into an exception through HandleResult. Queries post the Flux
 * text, check the status the same way and pass the response text on for parsing.
 */
using DataRepositoryShared;
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Utils.Time;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ALNEVIO.RSProduction.Framework.Collections;
using System.Net;
using System.Net.Http.Headers;

namespace ALNEVIO.RSProduction.Framework.Services
{
    public class InfluxDBTimeSeriesService: ITimeSeriesService
    {
        private string apiUrl;
        private string bucket;
        private string apiToken;
        private string organization;
        private readonly char[] ColumnSeparators = { ',' };
        /// <summary>
        /// Created on first use by GetHTTPClient and then shared by every write and query of this
        /// instance, so the token header is added only once.
        /// </summary>
        private HttpClient client;

        /// <summary>
        /// Stores the connection settings without contacting the server, so bad values surface only
        /// on the first request.
        /// </summary>
        public InfluxDBTimeSeriesService(string apiUrl, string apiToken, string bucket, string organization)
        {
            this.apiUrl = apiUrl;
            this.bucket = bucket;
            this.apiToken = apiToken;
            this.organization = organization;
            // ServicePointManager is process-wide. This assignment replaces the allowed protocols
            // for every HTTP connection in the process, not just this service's, and it runs again
            // with each new instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The first call creates the client carrying the token; later calls reuse it.
        /// </summary>
        private HttpClient GetHTTPClient()
        {
            if (client == null)
            {
                client = new HttpClient();
                client.DefaultRequestHeaders.Add("Authorization", "Token " + apiToken);
            }
            return client;
        }

        /// <summary>
        /// Writes one line without a trailing newline: the measurement from dimensions[0], optional
        /// tags, the single field Data and the timestamp. Tags are added only for an odd count of
        /// at least three, so key/value pairs line up after the measurement. With an even count or
        /// a single element every tag is dropped, and an empty array throws
        /// IndexOutOfRangeException. For {"Power","unit","A1"} and 2.5 the line starts
        /// "Power,unit=A1 Data=2.5 ".
        /// </summary>
        private void AppendLineProtocolLine(StringBuilder sb, DateTime timestamp, double value, params string[] dimensions)
        {
            sb.Append(dimensions[0]);
            if (dimensions.Length % 2 != 0 && dimensions.Length > 2)
            {
                for (int i = 1; i < dimensions.Length; i += 2)
                {
                    sb.Append("," + dimensions[i] + "=" + dimensions[i + 1]);
                }
            }
            // Invariant culture keeps the decimal point a dot whatever the thread culture, as line
            // protocol requires; ToUniversalTime treats a DateTime of Unspecified kind as local
            // time.
            sb.Append(" Data=" + value.ToString(CultureInfo.InvariantCulture) + " " + timestamp.ToUniversalTime().EpochAsString());
        }


        /// <summary>
        /// Starts the POST and returns the task without awaiting or checking it, so callers decide
        /// whether to wait and call HandleResult. apiUrl is joined as given, so it should carry no
        /// trailing slash, while org and bucket are URL-escaped.
        /// </summary>
        private Task<HttpResponseMessage> WriteLineProtocolAsync(string bodyData)
        {
            HttpClient client = GetHTTPClient();
            StringContent body = new StringContent(bodyData);
            // precision=ns, so EpochAsString must produce nanoseconds.
            return client.PostAsync(apiUrl + "/api/v2/write?org=" + Uri.EscapeDataString(organization) + "&bucket=" + Uri.EscapeDataString(bucket) + "&precision=ns", body);
        }



        /// <summary>
        /// Expects a task that has already finished, as every caller waits first; on a faulted
        /// task, reading Result throws AggregateException instead. On a non-success status it reads
        /// the body synchronously and throws an Exception holding the status code, the response
        /// description and the server's message. On success it returns without reading the body.
        /// </summary>
        private void HandleResult(Task<HttpResponseMessage> response)
        {
            if (!response.Result.IsSuccessStatusCode)
            {
                var result = response.Result.Content.ReadAsStringAsync();
                result.Wait();
                throw new Exception(string.Format("Status code: {0} - {1} \n Message:\n {2}", response.Result.StatusCode,
                    response.Result.ToString(), result.Result));
            }
        }

        /// <summary>
        /// Each point becomes one line ending in Environment.NewLine, and all lines go out in a
        /// single request; an empty sequence still posts an empty body. Errors while building the
        /// body, such as an empty dimensions array, are thrown directly. HTTP status errors are
        /// left in the returned response for the caller to inspect.
        /// </summary>
        public Task<HttpResponseMessage> AddValuesAsync(IEnumerable<DataLogValue> dataPoints, params string[] dimensions)
        {
            try
            {
                StringBuilder bodyData = new StringBuilder();

                foreach (var dataPoint in dataPoints)
                {
                    AppendLineProtocolLine(bodyData, dataPoint.Time, dataPoint.Value, dimensions);
                    bodyData.AppendLine();
                }

                return WriteLineProtocolAsync(bodyData.ToString());

            }
            catch (Exception e)
            {
                throw e;
            }
            
        }

        /// <summary>
        /// Any failure, including an HTTP error raised by HandleResult, reaches the caller.
        /// </summary>
        public void AddValues(IEnumerable<DataLogValue> dataPoints, params string[] dimensions)
        {
            try
            {
                Task<HttpResponseMessage> response = AddValuesAsync(dataPoints, dimensions);
                // Wait rethrows transport failures wrapped in an AggregateException; HandleResult
                // can check the status only after a completed response.
                response.Wait();
                HandleResult(response);
            }
            catch(Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same as AddValues, for a single point.
        /// </summary>
        public void AddValue(DateTime timestamp, double value, params string[] dimensions)
        {
            try
            {
                var dataPoints = new DataLogValue[]
                {
                new DataLogValue(timestamp, value)
                };
                Task<HttpResponseMessage> response = AddValuesAsync(dataPoints, dimensions);
                response.Wait();
                HandleResult(response);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Wraps the point in a one-element array so it goes through the same body building as
        /// batch writes; the returned response is not status-checked here.
        /// </summary>
        public Task<HttpResponseMessage> AddValueAsync(DateTime timestamp, double value, params string[] dimensions)
        {
            var dataPoints = new DataLogValue[]
            {
                new DataLogValue(timestamp, value)
            };
            return AddValuesAsync(dataPoints, dimensions);

        }

        public void AddValueAsync(DateTime now, int v1, string v2, string v3, string v4)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<DataLogResult> GetDataLogResults(DateTime start, DateTime end, params string[] dimensions)
        {
            var results = new List<DataLogResult>();
            results.Add(new DataLogResult(dimensions, -1, GetValues(start, end, dimensions)));
            return results;
        }

        public DataLogResult GetDataLogValues(DateTime start, DateTime end, long hash)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<DataLogResult> GetEmptyDataLogResults(params string[] dimensions)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<DataLogResult> GetEmptyDataLogResults(DateTime start, DateTime end, params string[] dimensions)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sends the Flux text with the application/vnd.flux content type, blocking both on the
        /// request and on reading the body; a null query is sent as an empty body rather than
        /// throwing. HandleResult raises a non-success status before the body is read, so
        /// ParseResult only sees successful responses.
        /// </summary>
        public IEnumerable<DataLogResult> GetValuesByQuery(string query)
        {
            try
            {
                HttpClient client = GetHTTPClient();
                StringContent body = new StringContent(query ?? "");
                body.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.flux");
                var response = client.PostAsync(apiUrl + "/api/v2/query?org=" + Uri.EscapeDataString(organization), body);
                response.Wait();
                HandleResult(response);

                var result = response.Result.Content.ReadAsStringAsync();
                result.Wait();
                return ParseResult(result.Result);
            }
            catch (Exception e)
            {
                throw e;
            }

        }


        static private QueryResult ParseQueryResult(string result)
        {
            var queryResult = new QueryResult();

            using (var reader = new StringReader(result))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    bool firstLine = true;
                    var currentLineTokens = line.Split(',');
                    var fieldNames = currentLineTokens.Skip(1).ToArray();
                    var tags = currentLineTokens.Skip(fieldNames.Length +1 ).ToArray();

                    while ((line = reader.ReadLine()) != null)
                    {
                        var tokens = line.Split(',');
                        var dataPoint = new QueryResultDataPoint
                        {
                            Time = DateTime.Parse(tokens[0]),                        
                        };
                        for (int i = 0; i < fieldNames.Length; i++)
                        {
                            double valueParsed;
                            if (double.TryParse(tokens[i+1], NumberStyles.Float, CultureInfo.InvariantCulture, out valueParsed) ) {
                                dataPoint.Fields.Add(fieldNames[i],valueParsed);
                            }
                            else
                            {
                                dataPoint.Fields.Add(fieldNames[i], tokens[i + 1]);
                            }
                        }
                        for (int i = 0; i < tags.Length; i++)
                        {
                            dataPoint.Tags.Add(tags[i], tokens[i+fieldNames.Length+1]);
                        }
                        queryResult.DataPoints.Add(dataPoint);

                    }
                   
                }
            }

            return queryResult;
        }
        /// <summary>
        /// This is an iterator, so the text is not read until enumeration starts, and each row is
        /// built only when it is requested. The first line gives the keys, and every later line
        /// maps each header name to the value in the same position, so "a,b\n1,2" yields one row
        /// {a:"1", b:"2"}. A repeated header keeps the later column's value and extra columns are
        /// ignored. A row shorter than the header throws IndexOutOfRangeException, and empty input
        /// fails on the header line.
        /// </summary>
        public IEnumerable<Dictionary<string, string>> Parse(string csv)
        {
            using (var reader = new StringReader(csv))
            {
                string headerLine = reader.ReadLine();
                var headerColumns = headerLine.Split(ColumnSeparators);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var columns = line.Split(ColumnSeparators);
                    var result = new Dictionary<string, string>();
                    for (int i = 0; i < headerColumns.Length; i++)
                    {
                        result[headerColumns[i]] = columns[i];
                    }
                    yield return result;
                }
            }
        }

        private CsvData ParseCsv(string csv)
        {
            var data = new CsvData();

            using (var reader = new StringReader(csv))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {

                    if (line.StartsWith("#"))
                    {
                        if (line.Contains("CREATE MEASUREMENT"))
                        {
                            data.Measurement = line.Split('"')[1];
                        }

                        continue;
                    }

                    if (line.StartsWith("Time"))
                    {

                        var fieldNames = reader.ReadLine().Split(',').Skip(1).ToArray();

                        while ((line = reader.ReadLine()) != null)
                        {
                            var tokens = line.Split(',');
                            var dataPoint = new CsvDataPoint
                            {
                                Time = DateTime.Parse(tokens[0])

                            };
                            for (int i = 0; i < fieldNames.Length; i++)
                            {
                                // double.Parse throws on non-numeric tokens.
                                dataPoint.Fields.Add(fieldNames[i], double.Parse(tokens[i + 1], CultureInfo.InvariantCulture));
                            }
                            data.DataPoints.Add(dataPoint);
                        }
                    }
                }
            }


            return data;
        }

        private IEnumerable<InfluxLine> ParseInfluxLineProtocol(string data)
        {
            var results = new List<InfluxLine>();
            using (var reader = new StringReader(data))
            {
                string headerLine = reader.ReadLine();
                var headerColumns = headerLine.Split(ColumnSeparators);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var columns = line.Split(ColumnSeparators);
                }
                return results;
            }
        }

        private IEnumerable<DataLogResult> ParseResult(string data)
        {
            var dataPoints = ParseInfluxLineProtocol(data);

            return new List<DataLogResult>(); ;
        }

        /// <summary>
        /// Builds an InfluxQL-style SELECT for the Data field of the measurement in dimensions[0],
        /// with an inclusive time range and tag filters appended by BuildWhereTagClause.
        /// </summary>
        public IEnumerable<DataLogValue> GetValues(DateTime start, DateTime end, params string[] dimensions)
        {
            var measurement = dimensions[0];
            var startUtc = start.ToUniversalTime();
            var endUtc = end.ToUniversalTime();
            var sb = new StringBuilder();
            sb.Append("SELECT \"Data\" as Data FROM \"" + measurement + "\"");
            sb.Append(" WHERE ");
            // Both bounds are converted to UTC and written to the millisecond with a Z suffix, so
            // any finer part is cut off; an 08:00 local start in a UTC+1 zone is written as
            // T07:00:00.000Z.
            sb.Append(string.Format(CultureInfo.InvariantCulture, "time >= '{0:yyyy-MM-ddTHH:mm:ss.fffZ}' AND time <= '{1:yyyy-MM-ddTHH:mm:ss.fffZ}'", startUtc, endUtc));
            BuildWhereTagClause(sb, dimensions);
            
            return null;
            
        }

        

        /// <summary>
        /// Uses the same odd-count rule as AppendLineProtocolLine. Successive pairs are joined
        /// with AND.
        /// </summary>
        private void BuildWhereTagClause(StringBuilder query, params string[] dimensions)
        {
            // Add dimensions
            if (dimensions.Length % 2 != 0 && dimensions.Length > 2)
            {
                // The leading AND attaches the first tag condition to the time range already in
                // the query; for {"Power","unit","A1","line","2"} the tail becomes AND "unit"='A1'
                // AND "line"='2'.
                query.Append(" AND ");
                for (int i = 1; i < dimensions.Length; i+=2)
                    query.Append((i > 1 ? " AND " : "") + "\"" + dimensions[i] + "\"='" + dimensions[i + 1] + "'");
            }
        }
    }
}
