/*
 * Exposes static tools to a language model. Most public methods carry LLMToolMethod attributes
 * whose text describes the tool and each parameter, and most return strings, often JSON, for the
 * model to read. The tools cover SQL queries, JavaScript and C# evaluation, delayed callbacks,
 * dice, Python, web page reading, web search with paging, a prediction-market lookup, the clock
 * and stock quotes. Shared static state links them: API delivers scheduled interrupts and spawns a
 * separate chat instance, mCancelLookup ties interrupt ids to their waits, and mSearchCache keeps
 * search text between SearchInternet and SearchGetNext. RunPython and ReadUrl block the caller on
 * a ManualResetEvent until pool-thread work finishes.
 */
using Dradetix.DataAccessLayer;
using BelroMex;
using BelroMex.General;
using BelroMex.Network;
using WPFExtensionLibrary.General;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Data;

namespace LLMAccess.Tools
{
    public class CoreToolset
    {
        /// <summary>
        /// Maps each pending interrupt id to the event its waiting task blocks on. Pool threads and
        /// tool calls both touch it, so every access locks on the dictionary itself.
        /// </summary>
        private static Dictionary<string, ManualResetEvent> mCancelLookup = new Dictionary<string, ManualResetEvent>();
        /// <summary>
        /// Receives the chat reply produced when a scheduled interrupt fires; while it is null,
        /// that reply is dropped.
        /// </summary>
        public static Action<string> NotifyOfInterupt { get; set; } = null;
        /// <summary>
        /// InteruptAt uses this to send the wake-up message, and SearchBettingMarkets uses it as
        /// the source of a new instance. If it is null when an interrupt task runs, that interrupt
        /// never fires.
        /// </summary>
        public static LLMAccess.API.ChatAPIBase API { get; set; }  
        public static string ServerURL { get; private set; } = "http://127.0.0.1:8902/";

        /// <summary>
        /// Must be set before ExecuteSql is called, which throws otherwise.
        /// </summary>
        public static IDBConnectionFactory SqlConnectionFactory { get; set; } = null;    

        /// <summary>
        /// This writer is handed to every ExecuteJavaScript call, so anything written to it builds
        /// up across calls until ClearJScriptBuffer replaces it with a new, empty writer.
        /// </summary>
        private static StringWriter mJScriptOutput = new StringWriter();

        public static void ClearJScriptBuffer()
        {
            mJScriptOutput = new StringWriter();
        }

        public static string GetJscriptOutputBuffer()
        {
            return mJScriptOutput.ToString();
        }

        /// <summary>
        /// Runs the text as one command and returns a JSON object whose resultsets array holds one
        /// entry per result set: a 0-based index, a 1-based name and data_results rows built by
        /// RecordToJson. For example, two SELECT statements give index 0 named "result set 1" and
        /// index 1 named "result set 2". A DbException adds an error object beside any sets already
        /// read, while other exceptions propagate to the caller.
        /// </summary>
        public static string? ExecuteSql([LLMToolMethodParameter("This is the command you want SQL Server to execute")] string sqlText)
        {
            if(SqlConnectionFactory == null)
                throw new Exception("SQL Server connection has not been created in configuration");

            JsonObject ret = new JsonObject();
            JsonArray resultSets = new JsonArray();
            ret.Add("resultsets", resultSets);
            int curResultSet = 1;

            try
            {
                using (IDbConnection c = SqlConnectionFactory.CreateConnection())
                {
                    using (IDbCommand cmd = c.CreateCommand())
                    {
                        c.Open();
                        cmd.CommandText = sqlText;
                        using (IDataReader? results = cmd.ExecuteReader())
                        {
                            // Because this is a do-while loop, even a command that returns no rows
                            // produces one entry with an empty data_results array.
                            do
                            {
                                JsonObject curRS = new JsonObject();

                                resultSets.Add(curRS);
                                curRS.Add("index", curResultSet - 1);
                                curRS.Add("name", $"result set {curResultSet}");
                                ++curResultSet;
                                JsonArray values = new JsonArray();
                                curRS.Add("data_results", values);

                                while (results.Read())
                                {
                                    values.Add(results.RecordToJson());
                                }
                            } while (results.NextResult());
                        }
                    }
                }

            }
            catch (System.Data.Common.DbException ex)
            {
                JsonObject err = new JsonObject();
                ret.Add("error", err);

                err.Add("error_code", ex.ErrorCode);
                err.Add("source", ex.Source);
                err.Add("sql_message", ex.Message);
                err.Add("main_error_message", ex.Message);
            }


            return ret.ToString();
        }

        /// <summary>
        /// Evaluates the script with CodeGen.EvalJS, passing the shared output writer, and returns
        /// the result's ToString. Any console text is appended in a fenced block. With a null
        /// result the reply is just that block, because concatenating null adds nothing.
        /// </summary>
        [LLMToolMethod("ExecJavaScript", "This tool allows you to execute any JavaScript fucntion you'd like in a sandboxed environment.  The return value may or may not be applicable based on the JavaScript you supply.  If you submit the string \"'hello ' + 'world'\", you'll get back a result of 'hello world'.  Note this environment adds the static class Streamer.  Streamer has 2 methods ReadBytes(fileName) and WriteBytes(fileName, byteArray)")]
        public static string? ExecuteJavaScript ([LLMToolMethodParameter("This is the javascript you want to have execute")] string script)
        {
            string consoleOut = "";

            string ret = CodeGen.EvalJS<object>(script, out consoleOut, mJScriptOutput)?.ToString();
            if (String.IsNullOrEmpty(consoleOut) == false)
            {
                ret = ret + $"```JavaScript Console Output\r\n\r\n{consoleOut}\r\n```";
            }

                return ret;
        }


        /// <summary>
        /// Returns what CodeGen.Eval gives as a double for the C#-syntax expression; errors from
        /// evaluation are not caught here.
        /// </summary>
        [LLMToolMethod("Calculator", "This performs an evaluation any math expression and return the results.  You should use this any time you need to do a mathematic operation as this is a better process than predictive text for accuracy in this area.")]
        public static double Calc([LLMToolMethodParameter("This is the expression you want evaluated.  Use Math.Pow(x, y) for power (eg. x to the power of y is Math.Pow(x, y)) Other examples of expressions are 4-(8*9)/2 or 5/(7+4). This uses the C# syntax for expressions so you can do Math.Abs(-4)*4 for example.\" ")] string expression)
        {
            return CodeGen.Eval<double>(expression);
        }

        /// <summary>
        /// Compiles the code and runs the first static Main, public or not, found while walking the
        /// generated types in GetTypes order. Main is invoked with no arguments, so a Main that
        /// declares parameters fails the call, and a void or non-string return gives an empty
        /// string. Compile errors, a missing Main and exceptions from Main all surface as
        /// exceptions with the details in the message.
        /// </summary>
        public static string? ExecuteNetCode ([LLMToolMethodParameter("This is the code that will be executed")] string code)
        {
            CodeGenResult result = CodeGen.Compile(code);

            string ret = string.Empty;

            if (result.IsSuccess)
            {
                bool foundEntryPoint = false;

                foreach (Type generatedType in result.GeneratedAssembly!.GetTypes())
                {
                    MethodInfo? foundMethod = generatedType.GetMethod("Main", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                    if (foundMethod != null)
                    {
                        try
                        {
                            ret = foundMethod.Invoke(null, null) as string ?? "";
                        }
                        catch (Exception ex)
                        {
                            // The ToString of the invocation exception includes the inner
                            // exception thrown by Main, so that detail reaches the caller.
                            throw new Exception("Failed to execute code: " + ex.ToString());
                        }

                        foundEntryPoint = true;
                        break;
                    }
                }

                if (foundEntryPoint == false)
                {
                    throw new Exception("No entrypoint found, you need a main method.");
                }

            }
            else
            {
                throw new Exception($"Compilation Errors\r\n{result.ErrorMessage}");
            }

            return ret;
        }

        /// <summary>
        /// Returns a new GUID at once and waits on a pool thread for a span built from the three
        /// parts. For example, hours 1, minutes 30, seconds 0 gives 90 minutes, and out-of-range
        /// parts carry over, so minutes 90 gives the same. If the wait ends without cancellation,
        /// the entry is removed, messageToAI is sent through API with a prefix, and the reply goes
        /// to NotifyOfInterupt.
        /// </summary>
        [LLMToolMethod("ScheduleInteruptAt", "This function can be used to notify you when a certain time has elapsed and you can take action at that point.  This can be useful if the user says check back with me in an hour, or asks you to check something every hour, and notify if you found it, or if you want to follow up with the user and you want to make sure you schedule something.  This returns an ID that you can pass to CancelInterupt if you want to abort the wait.")]
        public static string? InteruptAt([LLMToolMethodParameter("Interupt duration in number of hours")] int hours, 
            [LLMToolMethodParameter("Interupt duration in number of minutes")] int minutes, 
            [LLMToolMethodParameter("Interupt duration in number of seconds")] int seconds,
            [LLMToolMethodParameter("This message will be passed to you when the interupt hits so that you have context about what to do next.  The message can be full instructions to your future self.")] string messageToAI)
        {
            string ret = Guid.NewGuid().ToString();

            TimeSpan ts = new TimeSpan(0, hours, minutes, seconds, 0);

            Task.Run(() =>
            {
                ManualResetEvent mre = new ManualResetEvent(false);

                // The id is registered from inside the task, so CancelInterupt can find it only
                // once the task has started running.
                lock (mCancelLookup)
                    mCancelLookup[ret] = mre;

                if (API != null)
                {
                    // WaitOne returns true only when CancelInterupt sets the event, which skips
                    // the callback; false means the full span elapsed.
                    if (mre.WaitOne(ts) == false)
                    {
                        lock (mCancelLookup)
                        {
                            mCancelLookup.Remove(ret);
                        }

                        // we need to call back when we timeout   
                        string s = API.SendMessage("This is your scheduled interupt about: " + messageToAI);

                        NotifyOfInterupt?.Invoke(s);
                    }
                }

            }
            );

            return ret;
        }

        [LLMToolMethod("CancelInterupt", "If you previous created an interupt via the ScheduleInteruptAt and you want to cancel that interupt before it fires, you can invoke this method and pass the id that returned to you when you called the ScheduleInteruptAt")]
        public static void CancelInterupt([LLMToolMethodParameter("The id of the interupt you want to cancel.")] string id)
        {
            lock (mCancelLookup)
            {
                // Setting the event wakes the waiting task with true, so it exits without sending.
                // An unknown id is ignored, since removing a missing key just returns false.
                if (mCancelLookup.TryGetValue(id, out ManualResetEvent? mre))
                {
                    mre.Set();
                }

                mCancelLookup.Remove(id);
            }
        }

        /// <summary>
        /// Parses dieList as a JSON array of integers and rolls each die with the shared Random.
        /// Next's upper bound is exclusive, so dieType + 1 gives values 1 through dieType. For
        /// example, [20,4] gives two objects, one with die_type 20 and a roll from 1 to 20, one
        /// with die_type 4 and a roll from 1 to 4. A 0-sided die makes Next(1,1) return 1, and a
        /// negative size makes Next throw.
        /// </summary>
        [LLMToolMethod("RollDice", "This function rolls a set of random fair dice for you.  The input from you is a json array of int values that represent the number of sides of the given die.  For example if you want to roll 2 20 sided dice, 1 ten sided, and 3 4 sided dice you'd send in a dieList of [20,20,10,4,4,4].  The return value of this function is a json array of objects that contain 2 properties (die_type) this will mirror you input size, and roll_value which the value that came back for that die.")]
        public static string RollDice([LLMToolMethodParameter("this is a json array of N number of dice you want to roll and the number of sides of each of those dice")] string dieList)
        {
            JsonArray ret = new JsonArray();
            JsonArray diceToRoll = JsonNode.Parse(dieList).AsArray();

            foreach (JsonValue die in diceToRoll)
            {
                JsonObject roll = new JsonObject();

                int dieType = (int)die;
                roll.Add("die_type", dieType);
                roll.Add("roll_value", mRandom.Next(1, dieType + 1));

                ret.Add(roll);
            }

            return ret.ToString();
        }

        /// <summary>
        /// Created once and reused by every RollDice call.
        /// </summary>
        static Random mRandom = new Random();


        /// <summary>
        /// Runs command in a Python environment under envDir, built with the listed prerequisites.
        /// It blocks the caller until the execution callback or an exception sets the event, then
        /// returns JSON with a results or error field.
        /// </summary>
        public static string RunPython(string envDir, string command, params string[] preRequesits)
        {
            JsonObject ret = new JsonObject();
            PythonEnv pe = new PythonEnv(envDir, preRequesits);


            ManualResetEvent mre = new ManualResetEvent(false);

            Task.Run(() =>
            {
                try
                {
                    Console.WriteLine("Python: Starting execution in thread: {0}", Thread.CurrentThread.ManagedThreadId);
                    // Prepends a change of working directory so relative paths in the command
                    // resolve inside envDir; the path sits inside a raw Python string literal.
                    command = "import os\r\nos.chdir(r\"" + envDir + "\")\r\n" + command;

                    pe.ExecuteEx(command, (d) =>
                    {
                        Console.WriteLine("Python: Execution returned {0}", d);

                        ret.Add("results", d);
                        mre.Set(); 
                    });   
                }
                catch(Exception ex)
                {
                    Console.WriteLine("Python: Error {0}", ex.Message);
                    ret.Add("error", ex.Message);
                    mre.Set();
                }
                Console.WriteLine("Python: Ending Execution Thread {0}", Thread.CurrentThread.ManagedThreadId);
            }
            );

            // Blocks until the callback or the catch block has set the event, so ret is filled
            // before it is serialized.
            mre.WaitOne();
            return ret.ToString();
        }

        /// <summary>
        /// Runs an embedded Python scraping script in a temp-folder environment with selenium and
        /// webdriver-manager, calling its scrape_url function on a pool thread while the caller
        /// blocks. The script's result is parsed as a JSON object, and failures inside or around
        /// the call become an object with an error field. If parsing gives something other than an
        /// object, ret stays null and the fixed error string is returned.
        /// </summary>
        [LLMToolMethod("ReadURL", "This function allows you to grab the text of any web page on the internet by supplying the URL.  If the user provides you a link to information you can use this, or if you know of a url that has information relavant to the users request, you can use this function to grab that information.  This function will return a json object with two properties.  Content, which is the text of the page, and links, which is an array of json objects that have all the hyperlinks on the page, as well as their text.  NOTE: It is STRONGLY suggested you use the CULL function after every call to ReadURL so as to avoid running out of tokens.")]
        public static string ReadUrl([LLMToolMethodParameter("The URL to extract text/urls from")] string url)
        {
            // The script text is read from resources as UTF-8 bytes on every call.
            string scriptpy = Encoding.UTF8.GetString(Properties.Resources.SeleniumWebReader_py);

            PythonEnv pe = new PythonEnv(Path.Combine(Path.GetTempPath(), "testnetpy"), new string[] { "selenium", "webdriver-manager"});

            JsonObject? ret = null;

            ManualResetEvent mre = new ManualResetEvent(false);

            Task.Run(() =>
                {
                    try
                    {
                    pe.Execute(scriptpy, (dynamic d) =>
                    {
                        try
                        {
                            object results = d.scrape_url(url);
                            ret = JsonNode.Parse(results.ToString()) as System.Text.Json.Nodes.JsonObject;
                            mre.Set();
                        }
                        catch(Exception ex)
                        {
                            ret = new JsonObject();
                            ret.Add("error", ex.ToString());
                            mre.Set();
                        }

                    });
                    }
                    catch (Exception ex)
                    {
                        ret = new JsonObject();
                        ret.Add("error", ex.ToString());
                        mre.Set();
                    }

                }
            );

            mre.WaitOne();

            return ret?.ToString() ?? "ERROR: COULD NOT RETRIEVE WEB SITE";
        }

        /// <summary>
        /// Starts at result 1; later pages come from SearchGetNext with the returned search_id.
        /// </summary>
        [LLMToolMethod("SearchInternet", "This takes search text and returns a json array of hyperlinks and descriptions related to the search text.  The result value also returns a search_id that you can use to get the next page of results (10 results per page)")]
        public static string? SearchInternet ([LLMToolMethodParameter("The text to search the internet for")] string searchText)
        {
            return SearchInternetInternal(searchText);
        }

        /// <summary>
        /// Requests one page of ten results starting at startAt from a custom search API and
        /// reshapes each item into url, page_title and page_sample_content, with missing fields as
        /// empty strings. The search text is cached under a new GUID, which is returned as
        /// search_id. If the response does not parse as an object or has no items array, the empty
        /// string is returned.
        /// </summary>
        private static string? SearchInternetInternal(string searchText, int startAt = 1)
        {
            string ret = "";
                                      
            string aiStudioKey = "YOUR_GOOGLE_API_KEY";

            // The search text is URL-encoded, and the whole address passes through
            // ChatAPIBase.ServiceUrl before download.
            string url = LLMAccess.API.ChatAPIBase.ServiceUrl($"https://www.googleapis.com/customsearch/v1?key={aiStudioKey}&cx=YOUR_SEARCH_ENGINE_ID&q={WebUtility.UrlEncode(searchText)}&start={startAt}");
            WPFExtensionLibrary.General.WebClientEx client = new WPFExtensionLibrary.General.WebClientEx();

            WPFExtensionLibrary.General.ExecuteResult results = client.Execute(w => w.DownloadString(url));

            if (results.Exception != null)
                ret = results.Result!;
            else
            {

                JsonObject? jObj =  JsonNode.Parse(results.Result!) as JsonObject;
                if(jObj != null)
                {
                    
                    string id = Guid.NewGuid().ToString();

                    JsonObject resultTop = new JsonObject();
                    JsonArray linkArray = new JsonArray();
                    resultTop.Add("search_results", linkArray);
                    resultTop.Add("search_id", id);
                                     
                    SearchResultMetaData rmd = new SearchResultMetaData(searchText, id);
                    mSearchCache.Cache(id, rmd); 

                    JsonArray? jItems = jObj["items"] as JsonArray;
                    if (jItems != null)
                    {
                        foreach (JsonObject? jItem in jItems)
                        {
                            if (jItem != null)
                            {
                                JsonObject jSnip = new JsonObject();
                                jSnip.Add("url", (string?)jItem["link"] ?? "");
                                jSnip.Add("page_title", (string?)jItem["title"] ?? "");
                                jSnip.Add("page_sample_content", (string?)jItem["htmlSnippet"] ?? "");
                                linkArray.Add(jSnip);
                            }
                        }

                        ret = resultTop.ToString();
                    }
                }
            }




            return ret;
        }

        /// <summary>
        /// Holds a search's text and the index of the next page to fetch. StartAt begins at 11
        /// because the first call already covered results 1 to 10.
        /// </summary>
        private class SearchResultMetaData
        {
            public int StartAt { get; set; } = 11;
            public SearchResultMetaData(string searchText, string id)
            {
                SearchText = searchText;
                Id = id;
            }

            public string SearchText { get; private set; }
            public string Id { get; private set; }
        }

        /// <summary>
        /// This ten-minute default duration is the window that the SearchGetNext error message
        /// refers to.
        /// </summary>
        static TempCache<string, SearchResultMetaData> mSearchCache = new TempCache<string, SearchResultMetaData>("SearchCache")
        {
            DefaultDuration = TimeSpan.FromMinutes(10)
        };

        /// <summary>
        /// Each call fetches from smd.StartAt and then advances it by 10, so repeated calls with
        /// the same id start at 11, 21, 31. The fetch also caches a fresh entry and returns its new
        /// search_id, while the original id keeps serving later pages.
        /// </summary>
        [LLMToolMethod("SearchGetNext", "This function gets you the next page of search results from a prior SearchInternet function call you made.  You pass the search_id in to the only argument for this function and the result will be an array of the next 10 results.")]
        public static string SearchGetNext([LLMToolMethodParameter("This is the search_id returned from a prior SearchInternet function call.")] string id)
        {
            SearchResultMetaData? smd = mSearchCache.GetItem(id);

            if (smd == null)
                throw new Exception("Search ID is invalid (this maybe because the cache expired, if you take more than 10 minutes between calls)");

            string ret = SearchInternetInternal(smd.SearchText, smd.StartAt);
            smd.StartAt += 10;
            return ret;
        }

        /// <summary>
        /// Reads a prediction-market search page for the keywords through ReadUrl. It then sends
        /// the page content and links, with the caller's description, to a separate chat instance
        /// and returns that reply unchanged.
        /// </summary>
        [LLMToolMethod("SearchBettingMarkets", "This tool allows you to get back a list of betting markets (urls and description) for the passed in keywords.  It's an excellent tool for any type of questions where prediction markets might have relevant data.  This tool employs an agent to scan the betting market returned page and hen uses the description of what you are looking for to return only the needed data.")]
        public static string SearchBettingMarkets([LLMToolMethodParameter("Use one or two words at most, and allow the AI agent to better refine")] string keyWords, 
            [LLMToolMethodParameter("This is the request to another AI agent to look at hte results from the keyword search and narrow down the data to what is relavent for you.")] string descriptionOfWhatYouAreLookingToGet)
        {
            // The prompt goes through a new instance from API.NewInstance with CacheMessages
            // turned off, not through API itself.
            LLMAccess.API.ChatAPIBase api = API.NewInstance();
            api.CacheMessages = false;

            // call read url and pass the results to a LLM and ask it to refine it based on the requests 



            JsonObject jInput = JsonNode.Parse(ReadUrl(LLMAccess.API.ChatAPIBase.ServiceUrl("https://polymarket.com/markets?_q=" + keyWords))) as JsonObject;
            // Missing content or links become empty strings in the prompt.
            string pageContent = (string?)jInput["content"] ?? "";
            string links = jInput["links"]?.ToString() ?? "";

            string msg = @$"In the following results you are requested to look for:{descriptionOfWhatYouAreLookingToGet}

Page Content
{pageContent}

Links in Page:
{links}

Please return the data as a json array of object that have a 'url' property and a 'description' property (without the single quote) that give back the related url's relative to the inbound request.";

            return api.SendMessage(msg);
        }
    

        /// <summary>
        /// zz is the signed two-digit hour offset from UTC, such as +02; offset minutes are not
        /// shown.
        /// </summary>
        [LLMToolMethod("GetCurrentDateAndTime", "This function returns to you the current date and time of the local system (but also includes to offset to UTC time).  The format is MMM-dd-yyyy HH:mm:ss zz.  It is a 24 hour clock.  There are no parameteres to this function.  You can use it to gauage the passage of time, or if someone wants you to produce a response within XXX minutes you can use this function.")]
        public static string GetCurrentDateAndTime()
        {
            return string.Format("{0:MMM-dd-yyyy} {0:HH:mm:ss zz}", DateTime.Now);
        }

        /// <summary>
        /// Resolves each comma-separated ticker to a security id by taking the first stock
        /// suggestion from a lookup service. It then requests quotes for all ids at once and
        /// returns the raw payload. For example, two tickers make two lookups and one quote call
        /// with both ids joined by a comma.
        /// </summary>
        [LLMToolMethod("GetUSStockQuote", "This tool will get real time quote value for US stocks. You can pass in a comma seperated list of tickers and get an array output of all information on the tickers (high/low/volume/current price and more).  If you wanted to get price for apple and microsfot you'd call this tool passing in \"appl,ms\".  You will get a two element array back of objects with detailed data on each security.")]
        public static string GetUSStockQuote([LLMToolMethodParameter("A comma seperated list of tickers to return quotes for.")] string tickerList)
        {
                                                   
            string[] tickers = tickerList.Split(',');
            List<string> secIds = new List<string>();

            WebClient wc = new WebClient();
            foreach (string ticker in tickers)
            {
                BelroMex.Network.ResponseJson suggestResponse = wc.RequestJson(LLMAccess.API.ChatAPIBase.ServiceUrl("https://services.bingapis.com/contentservices-finance.csautosuggest/api/v1/Query?market=en-US&count=10&query=" + ticker));
                // The first stock entry is itself a JSON string, so it is parsed a second time to
                // reach SecId; a ticker with no suggestions makes this line throw.
                System.Text.Json.Nodes.JsonObject jData = (JsonNode.Parse((string)suggestResponse.JPayload["data"]["stocks"][0]) as JsonObject)!;

                secIds.Add((string)jData["SecId"]);
            }

            string secIdList = string.Join(',', secIds.ToArray());


            BelroMex.Network.ResponseJson msnQuoteResponse =  wc.RequestJson(LLMAccess.API.ChatAPIBase.ServiceUrl("https://assets.msn.com/service/Finance/Quotes?apikey=YOUR_MSN_API_KEY&activityId=34d9a601-8bf0-419a-ad7a-2b1f23fc3501&ocid=finance-utils-peregrine&cm=en-us&it=app&wrapodata=false&ids=" + secIdList));
            return msnQuoteResponse.Payload;
        }
    }
}
