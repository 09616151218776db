/*
 * Runs a local HTTP service that answers JSON requests with model queries, UI selection and zoom
 * actions, model edits and schedule exports. A background thread accepts connections and hands
 * each one to the thread pool, where HandleRequest checks the token header, routes by method and
 * path, and reads query strings or JSON bodies. Every model or UI call is wrapped as a delegate
 * and passed to Execute or ExecuteUi, which raise the external event and have the handler run the
 * delegate in the Revit API context. The delegate's result comes back to the waiting request
 * thread. Results that carry an error property become 4xx statuses, and every request ends with
 * one Send and one tab-separated log line.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixrorix.Bridge
{
    /// <summary>
    /// Holds one listener, one accept thread and one token for its lifetime. Start must run before
    /// any request is served; Stop clears the running flag and stops the listener, which makes the
    /// accept loop exit.
    /// </summary>
    internal sealed class IxrorixHttpServer
    {
        /// <summary>
        /// Runs delegates inside the Revit API context and is shared by all request threads through
        /// Execute and ExecuteUi.
        /// </summary>
        private readonly IxrorixExternalEventHandler _handler;
        /// <summary>
        /// Raised by the handler for every call so that Revit calls the handler on its own thread,
        /// since the Revit API may not be used from the pool threads that serve requests.
        /// </summary>
        private readonly ExternalEvent _externalEvent;
        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;
        /// <summary>
        /// Read by the accept loop on every pass; Stop clears it before stopping the listener.
        /// </summary>
        private bool _running;
        /// <summary>
        /// A fresh random value for each server instance; every request other than the health check
        /// must send it unchanged in the X-Ixrorix-Token header.
        /// </summary>
        private readonly string _bridgeToken;

        public int Port { get; }
        public string BridgeToken => _bridgeToken;

        public IxrorixHttpServer(IxrorixExternalEventHandler handler, ExternalEvent externalEvent, int port)
        {
            _handler = handler;
            _externalEvent = externalEvent;
            Port = port;
            _bridgeToken = GenerateBridgeToken();
            // Only the localhost host name is registered, on the given port; HttpListener requires
            // the trailing slash, and with it every path under the root reaches this listener.
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public void Start()
        {
            // The token file is written before the listener starts, so it already holds this
            // instance's token when the first request can arrive; a failed write is swallowed and
            // the server starts anyway.
            WriteBridgeToken(_bridgeToken);
            _listener.Start();
            _running = true;
            // A background thread, so it does not keep the host process alive at shutdown.
            _thread = new Thread(ListenLoop) { IsBackground = true, Name = "Ixrorix.HTTP" };
            _thread.Start();
        }

        public void Stop()
        {
            // Clearing the flag first ends the loop even if stopping wakes GetContext with some
            // exception other than HttpListenerException, which the loop would otherwise swallow
            // and retry. Errors from stopping are ignored.
            _running = false;
            try { _listener.Stop(); }
            catch { }
        }

        private void ListenLoop()
        {
            while (_running)
            {
                try
                {
                    // GetContext blocks until a request arrives; handing each context to the
                    // thread pool lets the next request be accepted while an earlier one waits on
                    // Revit.
                    HttpListenerContext ctx = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx));
                }
                catch (HttpListenerException)
                {
                    // Thrown once the listener has been stopped, so this is the normal exit path.
                    break;
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Routes one request and always answers it. POST routes are matched first, then any other
        /// non-GET method is rejected with 405, and GET paths go through the switch. Each branch
        /// sends exactly once and then returns, because Send closes the output stream. Exceptions
        /// not handled lower down become a 500 with code internal_error, and the finally block logs
        /// the outcome.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            // Timing starts here, so the logged duration includes the wait for Revit.
            Stopwatch stopwatch = Stopwatch.StartNew();
            HttpListenerRequest req = context.Request;
            HttpListenerResponse resp = context.Response;

            // Trailing slashes are removed, so "/model/levels/" routes like "/model/levels" and
            // the root "/" becomes the empty string.
            string path = req.Url.AbsolutePath.TrimEnd('/');
            // Set before routing so every response, errors included, carries these headers.
            resp.ContentType = "application/json; charset=utf-8";
            resp.Headers.Add("Access-Control-Allow-Origin", "*");

            try
            {
                // A missing query becomes an empty collection, so the lookups below return null
                // instead of throwing.
                NameValueCollection query = HttpUtility.ParseQueryString(req.Url.Query ?? "");

                // The health check is answered before the token check, so it works without the
                // header; it reports the assembly version, or 0.0.0 when none is set.
                if (req.HttpMethod == "GET" && (path == "/health" || path == ""))
                {
                    string pluginVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
                    Send(resp, 200, new
                    {
                        status = "ok",
                        product = "Ixrorix",
                        version = pluginVersion,
                        port = Port,
                        timestampUtc = DateTime.UtcNow
                    });
                    return;
                }

                // Every route below this point needs the token.
                if (!IsAuthorized(req))
                {
                    Send(resp, 401, Error("unauthorized", "Missing or invalid Ixrorix bridge token."));
                    return;
                }

                // This route reads and checks its body inline instead of through TryReadJsonBody,
                // so its 415, 413 and 400 bodies hold only an error field, with no ok or code
                // fields.
                if (req.HttpMethod == "POST" && path == "/schedule/export-excel")
                {
                    string ct = req.ContentType ?? "";
                    if (ct.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        Send(resp, 415, new { error = "Content-Type must be application/json." });
                        return;
                    }

                    string body;
                    using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
                        body = reader.ReadToEnd();

                    // The limit counts characters, and it is checked only after the whole body has
                    // been read; 262144 is 256 × 1024.
                    if (body.Length > 262144)
                    {
                        Send(resp, 413, new { error = "Request body too large." });
                        return;
                    }

                    JObject jo;
                    try { jo = JObject.Parse(body); }
                    catch (Exception ex)
                    {
                        Send(resp, 400, new { error = "Invalid JSON: " + ex.Message });
                        return;
                    }

                    // Missing fields fall back to an empty path and false, and the empty path is
                    // passed on as it is.
                    string outputPath = jo["output_path"]?.Value<string>() ?? "";
                    bool includeCover = jo["include_cover_sheet"]?.Value<bool>() ?? false;
                    // Names are trimmed and blank ones dropped, and a missing or non-array field
                    // gives an empty list; for example ["Doors ", " ", null] becomes ["Doors"].
                    var scheduleNames = (jo["schedule_names"] as JArray)?
                        .Select(t => t.Value<string>() ?? "")
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => s.Trim())
                        .ToList() ?? new List<string>();

                    // Stays null when project_info is absent or not an object. Keys compare
                    // without regard to case, so a later key that differs only by case overwrites
                    // an earlier one.
                    Dictionary<string, string> projectInfo = null;
                    if (jo["project_info"] is JObject piJo)
                    {
                        projectInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var prop in piJo.Properties())
                            projectInfo[prop.Name] = prop.Value?.Value<string>() ?? "";
                    }

                    // These fields are read on the request thread, not inside the delegate. A
                    // value that cannot be converted, such as a non-boolean string in
                    // include_cover_sheet, throws into the outer catch and yields 500 rather than
                    // 400.
                    object result = Execute(doc => RevitQueries.ExportSchedulesToExcel(doc, outputPath, scheduleNames, includeCover, projectInfo));
                    // Any result whose type has an error property, including the no_document
                    // result from Execute, is answered with 400; every other result gets 200.
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/schedule/export-csv")
                {
                    // When this returns false, TryReadJsonBody has already sent the 415, 413 or
                    // 400 response.
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    string outputPath = jo["output_path"]?.Value<string>() ?? "";
                    string scheduleName = jo["schedule_name"]?.Value<string>() ?? "";
                    bool includeCover = jo["include_cover_sheet"]?.Value<bool>() ?? false;
                    Dictionary<string, string> projectInfo = ParseProjectInfo(jo);

                    object result = Execute(doc => RevitQueries.ExportScheduleToCsv(doc, outputPath, scheduleName, includeCover, projectInfo));
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/elements/update-parameter")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    // The fields are read inside the delegate, so a conversion failure is caught
                    // by Execute and comes back as a revit_query_failed result with status 400.
                    object result = Execute(doc =>
                    {
                        // An absent element_id arrives as -1.
                        int elementId = jo["element_id"]?.Value<int>() ?? -1;
                        string paramName = jo["parameter_name"]?.Value<string>() ?? "";
                        string value = jo["value"]?.Value<string>() ?? "";
                        // With neither flag given, the call goes through with dry_run true and
                        // confirm false; both values are passed on unchanged.
                        bool dryRun = jo["dry_run"]?.Value<bool>() ?? true;
                        bool confirm = jo["confirm"]?.Value<bool>() ?? false;
                        return RevitQueries.UpdateInstanceParameter(doc, elementId, paramName, value, dryRun, confirm);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/elements/batch-update-parameters")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = Execute(doc =>
                    {
                        // Array entries that are not objects are dropped; fields missing from an
                        // entry become -1 or empty strings.
                        IReadOnlyList<RevitQueries.ParameterUpdateSpec> changes = ParseParameterChanges(jo["changes"]);
                        bool dryRun = jo["dry_run"]?.Value<bool>() ?? true;
                        bool confirm = jo["confirm"]?.Value<bool>() ?? false;
                        return RevitQueries.BatchUpdateParameters(doc, changes, dryRun, confirm);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/select-elements")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    // ExecuteUi is used because selection and zoom need the UIDocument. The select
                    // and zoom routes share SelectElements and differ only in the final flag.
                    object result = ExecuteUi(uidoc => RevitQueries.SelectElements(uidoc, ParseIntArray(jo["element_ids"]), false));
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/zoom-to-elements")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = ExecuteUi(uidoc => RevitQueries.SelectElements(uidoc, ParseIntArray(jo["element_ids"]), true));
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/select-by-search")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    // The whole body becomes the filter map, so every top-level field is passed to
                    // SelectBySearch, not only the known ones.
                    object result = ExecuteUi(uidoc => RevitQueries.SelectBySearch(uidoc, ParseStringMap(jo), false));
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/zoom-to-search")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = ExecuteUi(uidoc => RevitQueries.SelectBySearch(uidoc, ParseStringMap(jo), true));
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/select-by-category")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = ExecuteUi(uidoc =>
                    {
                        string category = jo["category"]?.Value<string>() ?? "";
                        // limit defaults to 50 and, unlike the query-string limits on GET routes,
                        // is not capped here.
                        int limit = jo["limit"]?.Value<int>() ?? 50;
                        bool zoom = jo["zoom"]?.Value<bool>() ?? false;
                        return RevitQueries.SelectByCategory(uidoc, category, limit, zoom);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/zoom-to-warning")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = ExecuteUi(uidoc =>
                    {
                        // An absent warning_index arrives as -1 and an absent description filter
                        // as an empty string.
                        int warningIndex = jo["warning_index"]?.Value<int>() ?? -1;
                        string descriptionContains = jo["description_contains"]?.Value<string>() ?? "";
                        int limit = jo["limit"]?.Value<int>() ?? 50;
                        return RevitQueries.ZoomToWarning(uidoc, warningIndex, descriptionContains, limit);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/select-sheet-views")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = ExecuteUi(uidoc =>
                    {
                        // The id and the number are both passed on as supplied; an absent id is -1
                        // and an absent number is empty.
                        int sheetId = jo["sheet_id"]?.Value<int>() ?? -1;
                        string sheetNumber = jo["sheet_number"]?.Value<string>() ?? "";
                        bool zoom = jo["zoom"]?.Value<bool>() ?? false;
                        return RevitQueries.SelectSheetViews(uidoc, sheetId, sheetNumber, zoom);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/open-view")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = ExecuteUi(uidoc =>
                    {
                        int viewId = jo["view_id"]?.Value<int>() ?? -1;
                        string viewName = jo["view_name"]?.Value<string>() ?? "";
                        return RevitQueries.OpenView(uidoc, viewId, viewName);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/zoom-to-room")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = ExecuteUi(uidoc =>
                    {
                        string number = jo["number"]?.Value<string>() ?? "";
                        string name = jo["name"]?.Value<string>() ?? "";
                        string level = jo["level"]?.Value<string>() ?? "";
                        // limit defaults to 10 on this route.
                        int limit = jo["limit"]?.Value<int>() ?? 10;
                        return RevitQueries.ZoomToRoom(uidoc, number, name, level, limit);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/ui/clear-selection")
                {
                    // No body is read, so this route needs no Content-Type.
                    object result = ExecuteUi(uidoc => RevitQueries.ClearSelection(uidoc));
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/views/duplicate")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = Execute(doc =>
                    {
                        int viewId = jo["view_id"]?.Value<int>() ?? -1;
                        string newName = jo["new_name"]?.Value<string>() ?? "";
                        // duplicate_option is passed as text and defaults to "Duplicate" when
                        // absent.
                        string duplicateOption = jo["duplicate_option"]?.Value<string>() ?? "Duplicate";
                        bool dryRun = jo["dry_run"]?.Value<bool>() ?? true;
                        bool confirm = jo["confirm"]?.Value<bool>() ?? false;
                        return RevitQueries.DuplicateView(doc, viewId, newName, duplicateOption, dryRun, confirm);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/views/rename")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = Execute(doc =>
                    {
                        int viewId = jo["view_id"]?.Value<int>() ?? -1;
                        string newName = jo["new_name"]?.Value<string>() ?? "";
                        bool dryRun = jo["dry_run"]?.Value<bool>() ?? true;
                        bool confirm = jo["confirm"]?.Value<bool>() ?? false;
                        return RevitQueries.RenameView(doc, viewId, newName, dryRun, confirm);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/sheets/rename")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = Execute(doc =>
                    {
                        int sheetId = jo["sheet_id"]?.Value<int>() ?? -1;
                        string sheetNumber = jo["sheet_number"]?.Value<string>() ?? "";
                        string sheetName = jo["sheet_name"]?.Value<string>() ?? "";
                        bool dryRun = jo["dry_run"]?.Value<bool>() ?? true;
                        bool confirm = jo["confirm"]?.Value<bool>() ?? false;
                        return RevitQueries.RenameSheet(doc, sheetId, sheetNumber, sheetName, dryRun, confirm);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/families/rename-type")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = Execute(doc =>
                    {
                        int typeId = jo["type_id"]?.Value<int>() ?? -1;
                        string newName = jo["new_name"]?.Value<string>() ?? "";
                        bool dryRun = jo["dry_run"]?.Value<bool>() ?? true;
                        bool confirm = jo["confirm"]?.Value<bool>() ?? false;
                        return RevitQueries.RenameFamilyType(doc, typeId, newName, dryRun, confirm);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/families/rename")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = Execute(doc =>
                    {
                        int familyId = jo["family_id"]?.Value<int>() ?? -1;
                        string newName = jo["new_name"]?.Value<string>() ?? "";
                        bool dryRun = jo["dry_run"]?.Value<bool>() ?? true;
                        bool confirm = jo["confirm"]?.Value<bool>() ?? false;
                        return RevitQueries.RenameFamily(doc, familyId, newName, dryRun, confirm);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                if (req.HttpMethod == "POST" && path == "/sheets/create")
                {
                    if (!TryReadJsonBody(req, resp, out JObject jo))
                        return;

                    object result = Execute(doc =>
                    {
                        // An absent titleblock_type_id arrives as -1.
                        int titleblockTypeId = jo["titleblock_type_id"]?.Value<int>() ?? -1;
                        string sheetNumber = jo["sheet_number"]?.Value<string>() ?? "";
                        string sheetName = jo["sheet_name"]?.Value<string>() ?? "";
                        bool dryRun = jo["dry_run"]?.Value<bool>() ?? true;
                        bool confirm = jo["confirm"]?.Value<bool>() ?? false;
                        return RevitQueries.CreateSheetFromTitleblock(doc, titleblockTypeId, sheetNumber, sheetName, dryRun, confirm);
                    });
                    Send(resp, HasErrorKey(result) ? 400 : 200, result);
                    return;
                }

                // Any other method, and any POST to a path not matched above, ends here with 405.
                if (req.HttpMethod != "GET")
                {
                    Send(resp, 405, new { error = "Method not allowed for this path." });
                    return;
                }

                object data;

                // On GET routes, ParseInt uses the default when a value is missing, is not a
                // number or is not positive, and otherwise caps it: at 500 unless a third argument
                // gives another cap. For /model/rooms, limit=2000 becomes 1000 and limit=0 becomes
                // 250.
                switch (path)
                {
                    case "/model/info":
                        data = Execute(doc => RevitQueries.GetModelInfo(doc));
                        break;
                    case "/model/project-summary":
                        // sample_limit defaults to 5 and is capped at 25.
                        data = Execute(doc => RevitQueries.GetProjectSummary(doc, ParseInt(query["sample_limit"], 5, 25)));
                        break;
                    case "/model/health-summary":
                        data = Execute(doc => RevitQueries.GetModelHealthSummary(doc));
                        break;
                    case "/model/categories":
                        data = Execute(doc => RevitQueries.GetCategories(doc));
                        break;
                    case "/model/levels":
                        data = Execute(doc => RevitQueries.GetLevels(doc));
                        break;
                    case "/model/rooms":
                        data = Execute(doc => RevitQueries.GetRooms(doc, ParseInt(query["limit"], 250, 1000)));
                        break;
                    case "/model/warnings":
                        data = Execute(doc => RevitQueries.GetWarningsSummary(doc));
                        break;
                    case "/model/links":
                        data = Execute(doc => RevitQueries.GetLinkedRvtFiles(doc));
                        break;
                    case "/model/worksets":
                        data = Execute(doc => RevitQueries.GetWorksets(doc));
                        break;
                    case "/model/sheets":
                        // Offsets have no upper cap; a negative or non-numeric offset becomes 0.
                        data = Execute(doc => RevitQueries.GetSheets(doc, ParseInt(query["limit"], 500), ParseOffset(query["offset"])));
                        break;
                    case "/model/views":
                        data = Execute(doc => RevitQueries.GetViews(doc, ParseInt(query["limit"], 500), ParseOffset(query["offset"])));
                        break;
                    case "/model/schedules":
                        data = Execute(doc => RevitQueries.GetSchedules(doc, ParseInt(query["limit"], 500), ParseOffset(query["offset"])));
                        break;
                    case "/model/families":
                        data = Execute(doc => RevitQueries.GetFamiliesSummary(doc, ParseInt(query["limit"], 100)));
                        break;
                    case "/model/family-types":
                        data = Execute(doc => RevitQueries.GetFamilyTypesDetailed(
                            doc,
                            query["category"] ?? "",
                            query["family_name"] ?? "",
                            ParseInt(query["limit"], 200, 1000)));
                        break;
                    case "/model/titleblocks":
                        data = Execute(doc => RevitQueries.GetTitleblocks(doc));
                        break;
                    case "/model/naming-audit":
                        data = Execute(doc => RevitQueries.GetNamingAudit(
                            doc,
                            query["prefix"] ?? "",
                            ParseInt(query["limit"], 100)));
                        break;
                    case "/schedule/column-sum":
                        data = Execute(doc => RevitQueries.GetScheduleColumnSum(
                            doc,
                            query["schedule"] ?? "",
                            query["column"] ?? ""));
                        break;
                    case "/schedule/export-json":
                        data = Execute(doc => RevitQueries.ExportScheduleToJson(
                            doc,
                            query["schedule"] ?? "",
                            ParseInt(query["limit"], 200, 1000),
                            ParseCsvList(query["columns"])));
                        break;
                    case "/elements":
                        data = Execute(doc => RevitQueries.GetElementsByCategory(
                            doc,
                            query["category"] ?? "",
                            ParseInt(query["limit"], 50),
                            ParseOffset(query["offset"])));
                        break;
                    case "/search":
                        data = Execute(doc =>
                        {
                            // Every query parameter becomes a filter, and keys are matched without
                            // regard to case. Keys that ParseQueryString reports as null, such as
                            // a bare value with no '=', are skipped.
                            var filters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (string key in query.AllKeys)
                            {
                                if (key != null)
                                    filters[key] = query[key] ?? "";
                            }
                            return RevitQueries.SearchElements(doc, filters);
                        });
                        break;
                    case "/ui/selection":
                        data = ExecuteUi(uidoc => RevitQueries.GetCurrentSelection(uidoc));
                        break;
                    case "/ui/selection-summary":
                        data = ExecuteUi(uidoc => RevitQueries.GetSelectionSummary(uidoc));
                        break;
                    case "/ui/selection-parameters":
                        data = ExecuteUi(uidoc => RevitQueries.GetSelectionParameters(uidoc, ParseInt(query["limit"], 50, 100)));
                        break;
                    default:
                        // Handles /elements/{id} and /elements/{id}/parameters; any other path
                        // yields an unknown-path error.
                        data = HandleElementPaths(path);
                        break;
                }

                // On GET routes every error result maps to 404, not only unknown paths:
                // no_document and revit_query_failed results get 404 as well.
                Send(resp, HasErrorKey(data) ? 404 : 200, data);
            }
            catch (Exception ex)
            {
                // Reached for failures outside the Execute delegates, such as reading the request,
                // serializing a result or writing it to a client that has gone; after a failed
                // write the answer can no longer be sent, and that second failure is ignored.
                try { Send(resp, 500, Error("internal_error", ex.Message)); }
                catch { }
            }
            finally
            {
                stopwatch.Stop();
                // This also runs after an early return; the status and length it logs are those
                // set by the last Send.
                LogRequest(req.HttpMethod, string.IsNullOrWhiteSpace(path) ? "/" : path, resp.StatusCode, stopwatch.Elapsed, resp.ContentLength64);
            }
        }

        /// <summary>
        /// Checks the JSON content type, then the 262144-character limit, then parses the body, and
        /// sends the matching 415, 413 or 400 error itself. On failure jo is left as an empty
        /// object, and the caller must return without sending again. The content-type test is a
        /// substring search, so "application/json; charset=utf-8" passes.
        /// </summary>
        private static bool TryReadJsonBody(HttpListenerRequest req, HttpListenerResponse resp, out JObject jo)
        {
            jo = new JObject();
            string ct = req.ContentType ?? "";
            if (ct.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Send(resp, 415, Error("unsupported_media_type", "Content-Type must be application/json."));
                return false;
            }

            string body;
            // The body is decoded with the request's declared encoding and read completely before
            // its length is checked.
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
                body = reader.ReadToEnd();
            if (body.Length > 262144)
            {
                Send(resp, 413, Error("request_body_too_large", "Request body too large."));
                return false;
            }

            try
            {
                // JObject.Parse throws for a top-level array or scalar as well as for malformed
                // text, so only a JSON object body passes.
                jo = JObject.Parse(body);
                return true;
            }
            catch (Exception ex)
            {
                Send(resp, 400, Error("invalid_json", "Invalid JSON: " + ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Gives null when project_info is missing or is not an object. Otherwise it returns a map
        /// whose keys compare without regard to case and whose scalar values are converted to text.
        /// </summary>
        private static Dictionary<string, string> ParseProjectInfo(JObject jo)
        {
            if (jo["project_info"] is not JObject piJo)
                return null;

            var projectInfo = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in piJo.Properties())
                projectInfo[prop.Name] = prop.Value?.Value<string>() ?? "";
            return projectInfo;
        }

        /// <summary>
        /// Splits "/elements/42/parameters" into ["elements", "42", "parameters"]. The id must
        /// parse as an int, so "/elements/abc" and any deeper path fall through to the unknown-path
        /// result, which HandleRequest turns into 404.
        /// </summary>
        private object HandleElementPaths(string path)
        {
            string[] parts = path.TrimStart('/').Split('/');
            if (parts.Length >= 2 && parts[0] == "elements" && int.TryParse(parts[1], out int elementId))
            {
                if (parts.Length == 2)
                    return Execute(doc => RevitQueries.GetElementDetails(doc, elementId));
                if (parts.Length == 3 && parts[2] == "parameters")
                    return Execute(doc => RevitQueries.GetElementParameters(doc, elementId));
            }

            return new { error = "Unknown path: " + path };
        }

        /// <summary>
        /// Detects failures by reflection: it returns true when the result's runtime type declares
        /// a public property named error, as the anonymous objects built by Error do. A null result
        /// counts as success, and so does a result of any type without such a property, whatever it
        /// contains.
        /// </summary>
        private static bool HasErrorKey(object result)
        {
            if (result == null) return false;
            return result.GetType().GetProperty("error") != null;
        }

        /// <summary>
        /// ExecuteInRevitContext raises the external event, which asks Revit to call the handler on
        /// its API thread, the only thread allowed to use the document, and returns the delegate's
        /// result to this request thread. A missing active document yields no_document, and any
        /// exception from the action becomes a revit_query_failed result, so callers see failures
        /// as values rather than exceptions.
        /// </summary>
        private object Execute(Func<Document, object> action)
        {
            return _handler.ExecuteInRevitContext(_externalEvent, uiApp =>
            {
                // Only the active document is used; with no project open the null-conditional
                // gives null and the action never runs.
                Document doc = uiApp.ActiveUIDocument?.Document;
                if (doc == null)
                    return Error("no_document", "No Revit project is open. Open an .rvt file first.");

                try
                {
                    return action(doc);
                }
                catch (Exception ex)
                {
                    return Error("revit_query_failed", ex.Message);
                }
            }, 15000);
        }

        /// <summary>
        /// Follows the same flow as Execute but passes the UIDocument, which selection, zoom and
        /// view changes need, and labels failures revit_ui_action_failed.
        /// </summary>
        private object ExecuteUi(Func<UIDocument, object> action)
        {
            return _handler.ExecuteInRevitContext(_externalEvent, uiApp =>
            {
                UIDocument uidoc = uiApp.ActiveUIDocument;
                if (uidoc == null || uidoc.Document == null)
                    return Error("no_document", "No Revit project is open. Open an .rvt file first.");

                try
                {
                    return action(uidoc);
                }
                catch (Exception ex)
                {
                    return Error("revit_ui_action_failed", ex.Message);
                }
            }, 15000);
        }

        /// <summary>
        /// Serializes compactly as UTF-8, sets the length before writing, and closes the output
        /// stream, which completes the response, so nothing more can be sent on it. The status code
        /// and length set here are what the finally block in HandleRequest logs.
        /// </summary>
        private static void Send(HttpListenerResponse resp, int code, object data)
        {
            resp.StatusCode = code;
            string json = JsonConvert.SerializeObject(data, Formatting.None);
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            resp.ContentLength64 = buffer.Length;
            resp.OutputStream.Write(buffer, 0, buffer.Length);
            resp.OutputStream.Close();
        }

        /// <summary>
        /// The two-argument form caps at 500.
        /// </summary>
        private static int ParseInt(string value, int fallback) => ParseInt(value, fallback, 500);

        /// <summary>
        /// For example, ParseInt("2000", 200, 1000) gives 1000, while ParseInt("-3", 200, 1000) and
        /// ParseInt(null, 200, 1000) give 200; the fallback itself is not capped.
        /// </summary>
        private static int ParseInt(string value, int fallback, int max)
        {
            if (!int.TryParse(value, out int parsed) || parsed <= 0)
                return fallback;
            return Math.Min(parsed, max);
        }

        private static int ParseOffset(string value)
        {
            if (!int.TryParse(value, out int offset) || offset < 0)
                return 0;
            return offset;
        }

        /// <summary>
        /// Null or blank input gives an empty list; otherwise each comma-separated piece is trimmed
        /// and empty pieces are dropped.
        /// </summary>
        private static IReadOnlyList<string> ParseCsvList(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return Array.Empty<string>();

            return value.Split(',')
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();
        }

        /// <summary>
        /// Only a JSON array is read, and any other token gives an empty list. Null entries are
        /// dropped, so [5, null, 7] gives [5, 7]. A string entry is converted by Json.NET and
        /// throws if it is not numeric; the calling delegate turns that into an error result.
        /// </summary>
        private static IReadOnlyList<int> ParseIntArray(JToken token)
        {
            if (token is not JArray arr)
                return Array.Empty<int>();

            return arr
                .Select(t => t.Value<int?>())
                .Where(v => v.HasValue)
                .Select(v => v.Value)
                .ToList();
        }

        /// <summary>
        /// Only object entries become specs; an entry missing element_id gets -1, and missing text
        /// fields become empty strings.
        /// </summary>
        private static IReadOnlyList<RevitQueries.ParameterUpdateSpec> ParseParameterChanges(JToken token)
        {
            if (token is not JArray arr)
                return Array.Empty<RevitQueries.ParameterUpdateSpec>();

            return arr
                .OfType<JObject>()
                .Select(jo => new RevitQueries.ParameterUpdateSpec
                {
                    ElementId = jo["element_id"]?.Value<int>() ?? -1,
                    ParameterName = jo["parameter_name"]?.Value<string>() ?? "",
                    Value = jo["value"]?.Value<string>() ?? ""
                })
                .ToList();
        }

        /// <summary>
        /// Skips null values, takes strings as they are and renders other values as compact JSON
        /// text. So {"level":"L2","limit":5,"tags":[1]} gives level=L2, limit=5 and tags=[1].
        /// </summary>
        private static IReadOnlyDictionary<string, string> ParseStringMap(JObject jo)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in jo.Properties())
            {
                if (prop.Value == null || prop.Value.Type == JTokenType.Null)
                    continue;

                map[prop.Name] = prop.Value.Type == JTokenType.String
                    ? (prop.Value.Value<string>() ?? "")
                    : prop.Value.ToString(Formatting.None);
            }
            return map;
        }

        /// <summary>
        /// Every error result has the same shape: ok false, a code and a message. Its error
        /// property is what HasErrorKey looks for.
        /// </summary>
        private static object Error(string code, string message)
        {
            return new
            {
                ok = false,
                code,
                error = message
            };
        }

        /// <summary>
        /// Compares the header with the token by exact ordinal match; a missing header reads as
        /// null and fails. An empty token turns the check off.
        /// </summary>
        private bool IsAuthorized(HttpListenerRequest req)
        {
            if (string.IsNullOrWhiteSpace(_bridgeToken))
                return true;

            string provided = req.Headers["X-Ixrorix-Token"];
            return string.Equals(provided, _bridgeToken, StringComparison.Ordinal);
        }

        /// <summary>
        /// Takes 32 bytes from the system cryptographic generator and encodes them as a
        /// 44-character Base64 string.
        /// </summary>
        private static string GenerateBridgeToken()
        {
            byte[] bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);

            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Creates the per-user folder under local application data if needed, so the write that
        /// follows does not fail on a missing directory.
        /// </summary>
        private static string GetTokenPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string dir = Path.Combine(appData, "Ixrorix");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "bridge-token.txt");
        }

        /// <summary>
        /// UTF-8 without a byte-order mark, so the file holds only the token characters.
        /// </summary>
        private static readonly UTF8Encoding TokenFileEncoding = new UTF8Encoding(false);

        /// <summary>
        /// Overwrites any token file left by an earlier instance; write failures are ignored.
        /// </summary>
        private static void WriteBridgeToken(string token)
        {
            try
            {
                File.WriteAllText(GetTokenPath(), token, TokenFileEncoding);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one tab-separated line per request to logs/bridge.log in the same per-user
        /// folder: a UTC round-trip timestamp, then for example GET, /model/levels, 200, 12.3 and
        /// 1840. Elapsed time is rounded to one decimal with invariant formatting, and a negative
        /// length is written as 0.
        /// </summary>
        private static void LogRequest(string method, string path, int statusCode, TimeSpan elapsed, long contentLength)
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dir = Path.Combine(appData, "Ixrorix", "logs");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "bridge.log");
                string line = string.Join("\t", new[]
                {
                    DateTime.UtcNow.ToString("O"),
                    method,
                    path,
                    statusCode.ToString(),
                    Math.Round(elapsed.TotalMilliseconds, 1).ToString(CultureInfo.InvariantCulture),
                    Math.Max(contentLength, 0).ToString()
                });
                File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // Logging is best-effort and must never impact Revit.
            }
        }
    }
}
