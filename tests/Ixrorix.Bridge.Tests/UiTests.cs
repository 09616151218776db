/*
 * Drives the UI routes that change or read Revit's selection, zoom and active view, and checks
 * their effects through the selection route and through the lines the host prints. All tests share
 * one host through the class fixture, so each test sets the selection it then checks instead of
 * relying on what an earlier test left. Selected reads the current selection ids, and Shown
 * returns only the console text written while its action ran, so a ShowElements or ActiveView line
 * can be tied to one request.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrorix.Bridge.Tests
{
    public class UiTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public UiTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Keeps the ids in the order the route lists them; the tests compare whole arrays, so
        /// order counts.
        /// </summary>
        private int[] Selected() => _host.Get("/ui/selection").Body["selected_ids"].Values<int>().ToArray();

        // What the host printed while the action ran: the screen of the stand-in.
        private static string Shown(System.Action action)
        {
            // Works because the captured console text only grows and, with test parallelization
            // turned off in HostFixture, no other test writes to it meanwhile: 120 characters
            // before and 160 after returns the last 40.
            int before = HostFixture.ScreenText.Length;
            action();
            return HostFixture.ScreenText.Substring(before);
        }

        [Fact]
        public void Selection()
        {
            // The ids go in wall first, then door, and the elements come back in that order with
            // category and type name.
            _host.PostOk("/ui/select-elements", new { element_ids = new[] { 400, 502 } });
            JToken selection = _host.Get("/ui/selection").Body;
            Assert.Equal(2, (int)selection["selected_count"]);
            Assert.Equal(new[] { "Walls", "Doors" }, selection["elements"].Select(e => (string)e["category"]));
            Assert.Equal("1830 x 2134mm", (string)selection["elements"][1]["type_name"]);
        }

        [Fact]
        public void SelectionSummary()
        {
            _host.PostOk("/ui/select-elements", new { element_ids = new[] { 500, 503, 501, 402 } });
            JToken summary = _host.Get("/ui/selection-summary").Body;
            // The four ids hold three doors and one wall, so Doors comes first as the larger
            // group; each level holds two of the elements.
            Assert.Equal(JToken.Parse("[{'category':'Doors','count':3},{'category':'Walls','count':1}]"), summary["by_category"]);
            Assert.Equal(JToken.Parse("[{'level':'Level 2','count':2},{'level':'Level 1','count':2}]"), summary["by_level"]);
            Assert.Equal(JToken.Parse("{'family':'Single-Flush','type':'915 x 2134mm','count':2}"), summary["by_family_type"][0]);
            // An element with no family is reported under family (none) and here comes third with
            // count 1.
            Assert.Equal(JToken.Parse("{'family':'(none)','type':'Generic - 200mm','count':1}"), summary["by_family_type"][2]);
        }

        [Fact]
        public void SelectionParameters()
        {
            _host.PostOk("/ui/select-elements", new { element_ids = new[] { 500, 501, 503 } });
            JToken parameters = _host.Get("/ui/selection-parameters").Body;
            Assert.Equal(3, (int)parameters["inspected_count"]);
            // Unit Cost has two distinct values across three elements, so two of those elements
            // share one value.
            JToken cost = parameters["common_parameters"].Single(p => (string)p["name"] == "Unit Cost");
            Assert.Equal(new[] { "450", "380" }, cost["distinct_values"].Values<string>());
            // limit caps how many selected elements are inspected, here to one.
            Assert.Equal(1, (int)_host.Get("/ui/selection-parameters?limit=1").Body["inspected_count"]);
        }

        [Fact]
        public void SelectElementsWithoutZoom()
        {
            // Plain selection answers zoomed false and prints no ShowElements line, though the
            // selection still changes to 503.
            string shown = Shown(() => Assert.False((bool)_host.PostOk("/ui/select-elements", new { element_ids = new[] { 503 } })["zoomed"]));
            Assert.Equal(new[] { 503 }, Selected());
            Assert.DoesNotContain("ShowElements", shown);
        }

        [Fact]
        public void ZoomToElements()
        {
            string shown = Shown(() => Assert.True((bool)_host.PostOk("/ui/zoom-to-elements", new { element_ids = new[] { 600, 601 } })["zoomed"]));
            Assert.Equal(new[] { 600, 601 }, Selected());
            // ShowElements lists the ids comma-separated in the order given, and the same ids
            // become the selection.
            Assert.Contains("ShowElements: 600, 601", shown);
        }

        [Fact]
        public void SelectBySearch()
        {
            // The category and level filters combine, and source names the route that ran.
            JToken result = _host.PostOk("/ui/select-by-search", new { category = "Walls", level = "Level 1" });
            Assert.Equal("select_by_search", (string)result["source"]);
            Assert.Equal(new[] { 400, 401 }, Selected());
        }

        [Fact]
        public void ZoomToSearch()
        {
            // family_contains matches without regard to case, and limit 2 keeps the first two
            // matches, 500 and 501.
            string shown = Shown(() => Assert.Equal("zoom_to_search", (string)_host.PostOk("/ui/zoom-to-search", new { family_contains = "single", limit = 2 })["source"]));
            Assert.Equal(new[] { 500, 501 }, Selected());
            Assert.Contains("ShowElements: 500, 501", shown);
        }

        [Fact]
        public void SelectByCategory()
        {
            // category matches without regard to case here too, and limit 3 keeps three rooms;
            // with zoom set, selecting by category also prints ShowElements.
            _host.PostOk("/ui/select-by-category", new { category = "rooms", limit = 3 });
            Assert.Equal(new[] { 600, 601, 602 }, Selected());
            string shown = Shown(() => _host.PostOk("/ui/select-by-category", new { category = "Sheets", zoom = true }));
            Assert.Contains("ShowElements: 900, 901, 902", shown);
        }

        [Fact]
        public void ZoomToWarning()
        {
            // warning_index picks one warning by position and selects its elements, here 500 and
            // 503.
            string shown = Shown(() => _host.PostOk("/ui/zoom-to-warning", new { warning_index = 2 }));
            Assert.Equal(new[] { 500, 503 }, Selected());
            Assert.Contains("ShowElements: 500, 503", shown);
            // description_contains matches OVERLAP against the lower-case overlap in the
            // description, selecting that warning's three elements.
            _host.PostOk("/ui/zoom-to-warning", new { description_contains = "OVERLAP" });
            Assert.Equal(new[] { 400, 401, 402 }, Selected());
            // An index past the end does not fail; the request still selects, and limit 4 leaves
            // the four ids shown.
            _host.PostOk("/ui/zoom-to-warning", new { warning_index = 99, limit = 4 });
            Assert.Equal(new[] { 400, 401, 402, 500 }, Selected());
        }

        [Fact]
        public void SelectSheetViews()
        {
            // sheet_number matches A102 without regard to case, the answer names the sheet found,
            // and the views placed on it become the selection.
            JToken result = _host.PostOk("/ui/select-sheet-views", new { sheet_number = "a102" });
            Assert.Equal(901, (int)result["sheet_id"]);
            Assert.Equal(new[] { 801, 803 }, Selected());
            // A sheet can also be chosen by id; with zoom set, its views are shown.
            string shown = Shown(() => _host.PostOk("/ui/select-sheet-views", new { sheet_id = 900, zoom = true }));
            Assert.Contains("ShowElements: 800, 850", shown);
        }

        [Fact]
        public void OpenView()
        {
            // view_name matches part of Section A without regard to case; opening it prints
            // ActiveView with the view's name and id.
            string shown = Shown(() => Assert.Equal(804, (int)_host.PostOk("/ui/open-view", new { view_name = "section" })["view_id"]));
            Assert.Contains("ActiveView: Section A (804)", shown);
            Assert.Equal("Elevation", (string)_host.PostOk("/ui/open-view", new { view_id = 803 })["view_type"]);
        }

        [Fact]
        public void ZoomToRoom()
        {
            string shown = Shown(() => _host.PostOk("/ui/zoom-to-room", new { level = "level 2" }));
            // The Storage room on Level 2 has no area, so it is left out.
            Assert.Equal(new[] { 602 }, Selected());
            Assert.Contains("ShowElements: 602", shown);
            // number picks room 102 alone.
            _host.PostOk("/ui/zoom-to-room", new { number = "102" });
            Assert.Equal(new[] { 601 }, Selected());
            // limit 1 keeps only 600 of the rooms whose names contain o.
            _host.PostOk("/ui/zoom-to-room", new { name = "o", limit = 1 });
            Assert.Equal(new[] { 600 }, Selected());
        }

        [Fact]
        public void ClearSelection()
        {
            _host.PostOk("/ui/select-elements", new { element_ids = new[] { 500 } });
            // The body is empty text/plain, which the rename route refuses with 415, yet
            // clear-selection still answers 200.
            var response = _host.Client.PostAsync(HostFixture.Url("/ui/clear-selection"), new StringContent("")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Empty(Selected());
        }

        [Fact]
        public void MissingAndInvalidIdsApartAndRepeatsDropped()
        {
            // Repeats collapse to one, ids of 0 and below are reported as invalid, the null
            // appears in none of the lists, and an id not in the model is reported as missing;
            // only found ids are selected.
            JToken result = _host.PostOk("/ui/select-elements", new { element_ids = new int?[] { 500, 500, -1, null, 0, 9999, 501 } });
            Assert.Equal(new[] { 500, 501 }, result["selected_ids"].Values<int>());
            Assert.Equal(new[] { -1, 0 }, result["invalid_ids"].Values<int>());
            Assert.Equal(new[] { 9999 }, result["missing_ids"].Values<int>());

            // With no id found the route still answers 200, reports zoomed false with a message,
            // and leaves the selection empty, replacing 500 and 501 from above.
            JToken none = _host.PostOk("/ui/zoom-to-elements", new { element_ids = new[] { 9999 } });
            Assert.False((bool)none["zoomed"]);
            Assert.Equal("No valid elements were found to select.", (string)none["message"]);
            Assert.Empty(Selected());

            // A string where an id is expected fails the whole action with 400 and code
            // revit_ui_action_failed.
            var text = _host.Post("/ui/select-elements", new { element_ids = new[] { "abc" } });
            Assert.Equal((HttpStatusCode.BadRequest, "revit_ui_action_failed"), (text.Status, (string)text.Body["code"]));
        }

        [Fact]
        public void SelectionIsCapped()
        {
            // Asking for 300 ids, more than the cap of 250, sets truncated; only nine of the
            // requested ids exist in the model, so selected_count is 9.
            JToken result = _host.PostOk("/ui/select-elements", new { element_ids = Enumerable.Range(1, 300) });
            Assert.True((bool)result["truncated"]);
            Assert.Equal(250, (int)result["max_selection"]);
            Assert.Equal(9, (int)result["selected_count"]);
            // Exactly 250 ids is within the cap, so truncated is false.
            Assert.False((bool)_host.PostOk("/ui/select-elements", new { element_ids = Enumerable.Range(1, 250) })["truncated"]);
        }

        [Fact]
        public void TemplatesAndUnknownSheetsAndViewsAreRefused()
        {
            // Element 806 is refused by id as a template with its own message, while a template
            // asked for by name, or an id that is not a view, just finds no match.
            var template = _host.Post("/ui/open-view", new { view_id = 806 });
            Assert.Equal((HttpStatusCode.BadRequest, "View templates cannot be opened as the active view."), (template.Status, (string)template.Body["error"]));
            Assert.Equal("No matching non-template view was found.", (string)_host.Post("/ui/open-view", new { view_name = "Architectural Plan" }).Body["error"]);
            Assert.Equal("No matching non-template view was found.", (string)_host.Post("/ui/open-view", new { view_id = 500 }).Body["error"]);
            // Sheets work the same way: an unknown number, or id 800, which belongs to a view
            // rather than a sheet, finds no sheet.
            Assert.Equal("No matching sheet was found.", (string)_host.Post("/ui/select-sheet-views", new { sheet_number = "Z999" }).Body["error"]);
            Assert.Equal("No matching sheet was found.", (string)_host.Post("/ui/select-sheet-views", new { sheet_id = 800 }).Body["error"]);
        }
    }
}
