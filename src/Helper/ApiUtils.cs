/*
 * Builds and sends HTTP requests through a fluent chain: Of creates an instance, the Set and Add
 * methods record the method, query string, form body and callbacks, and Execute or ExecuteAsync
 * sends the request to a given URL. Execute blocks on one HttpClient shared by all instances,
 * parses a successful response as JSON and wraps the outcome in an ApiResult. ExecuteAsync runs
 * Execute on a new thread and passes the result to the listeners on the WPF dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Windows;
using Newtonsoft.Json.Linq;

namespace ObriDex.Helper
{
    public class ApiUtils
    {
        private HttpMethod _method = HttpMethod.Get;
        private static readonly HttpClient _client = new HttpClient();
        private const string BaseUrl = "";
        private HttpResponseMessage _response = new HttpResponseMessage();

        /// <summary>
        /// Starts with the query separator, and AddToParam appends each pair, so calling
        /// AddToParam("a","1") and then AddToParam("b","2") gives "?a=1&amp;b=2&amp;", which
        /// Execute adds after the URL.
        /// </summary>
        private string _param = "?";

        private bool _print = true;

        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private Action<object> _actionSuccess;
        private Action<object> _actionError;

        public static ApiUtils Of()
        {
            return new ApiUtils();
        }

        public ApiUtils SetOnSuccessListener(Action<object> p)
        {
            _actionSuccess = p;
            return this;
        }

        public ApiUtils SetOnErrorListener(Action<object> p)
        {
            _actionError = p;
            return this;
        }

        public ApiUtils AddToBody(string key, string value)
        {
            // Dictionary.Add throws on a key that is already present; use UpdateBody to replace a
            // value.
            _values.Add(key, value);
            return this;
        }


        public void RemoveFromBody(string parameter)
        {
            _values.Remove(parameter);
        }

        public ApiUtils UpdateBody(string key, string value)
        {
            // Removing first lets Add succeed whether or not the key existed.
            _values.Remove(key);
            _values.Add(key, value);
            return this;
        }
        public ApiUtils AddToBody(dynamic obj)
        {
            Console.WriteLine("\n\n------------------------------");
            foreach (var o in obj)
            {
                Console.WriteLine(o.Key + ": '" + o.Value + "'");
                // Booleans become "1" or "0" so that they fit the string-only form body; every
                // other value is sent as its ToString text.
                _values.Add(o.Key, o.Value is bool ? (o.Value ? 1 : 0).ToString() : o.Value.ToString());
            }
            Console.WriteLine("------------------------------\n\n");
            return this;
        }

        public ApiUtils AddToParam(string key, string value)
        {
            _param = _param + key + "=" + value + "&";
            return this;
        }


        public ApiUtils SetMethod(HttpMethod method)
        {
            _method = method;
            return this;
        }

        public ApiUtils SetPrint(bool shouldPrint)
        {
            _print = shouldPrint;
            return this;
        }


        public void ExecuteAsync(string url)
        {
            var thr = new Thread(() =>
            {
                var res = Execute(url);

                // Callbacks run on the UI thread, so listeners may touch WPF controls. Each
                // listener is checked separately, and a missing listener is skipped.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (res.Error != null)
                    {
                        var action = _actionError;
                        action?.Invoke(res.Error);
                    }

                    if (res.Data != null)
                    {
                        var action = _actionSuccess;
                        action?.Invoke(res.Data);
                    }
                });
            });
            thr.Start();
        }

        public ApiResult Execute(string url)
        {
            ApiResult res;
            try
            {
                var request = new HttpRequestMessage();
                request.RequestUri = new Uri(url + _param);
                request.Method = _method;
                // Only POST sends the collected form values; for other methods the body entries
                // are ignored.
                if (_method == HttpMethod.Post) { request.Content = new FormUrlEncodedContent(_values); }

                // Blocking on Result makes Execute synchronous, so call it off the UI thread or
                // use ExecuteAsync.
                _response = _client.SendAsync(request).Result;

                var data = _response.Content.ReadAsStringAsync().Result;

                if (_print) Log(url, data);


                if (_response.IsSuccessStatusCode)
                {
                    // Parses the text once to choose the shape, then parses it again as a JArray
                    // or a JObject.
                    dynamic dynObj = JToken.Parse(data) as JArray != null ? (JToken)JArray.Parse(data) : JObject.Parse(data);
                    // A successful HTTP status whose JSON carries status 401 is still reported as
                    // an authorization error.
                    if ((dynObj is JObject jObject && jObject.ContainsKey("status") || dynObj is JArray jArray && jArray.Contains("status")) && dynObj.status == 401)
                    {
                        res = ApiResult.Generate(null, "authorization error");
                    }
                    else
                    {
                        res = ApiResult.Generate(dynObj, null);
                    }
                }
                else
                {
                    // For a non-success status, the raw response body becomes the error.
                    res = ApiResult.Generate(null, data);
                }
            }
            catch (Exception e)
            {
                if (_print) Console.WriteLine(e.HelpLink);
                // Any failure, including a bad URL, a network error or invalid JSON, is returned
                // as an error result instead of being thrown.
                res = ApiResult.Generate(null, e);
            }

            return res;
        }

        private static void Log(string url, string output)
        {
            Console.WriteLine(
                "\r\n===================== Output =====================\r\n" +
                output +
                "\r\n====================== API =======================\r\n" +
                url +
                "\r\n==================================================\r\n");
        }
    }
}
