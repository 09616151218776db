/*
 * Checks the read endpoints of the bridge against the sample model: paged listing by category,
 * element details, instance and type parameters with values in internal units and display strings,
 * combined search filters, locations converted to millimetres, and 404 answers for unknown ids.
 * The class gets its own HostFixture instance, so the edits made in EditTests are not visible here
 * and the model reads as loaded.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrorix.Bridge.Tests
{
    public class ElementTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public ElementTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Returns the ids of one page in the order the endpoint lists them. The comparisons below
        /// therefore also check that order.
        /// </summary>
        private int[] Ids(string path) => _host.GetOk(path)["items"].Select(i => (int)i["id"]).ToArray();

        [Fact]
        public void ElementsOfACategoryPaged()
        {
            // There are 4 doors, 500 to 503. Offset 1 with limit 3 yields 501 to 503, and because
            // 1 + 3 reaches the total of 4, has_more is false.
            JToken page = _host.GetOk("/elements?category=doors&limit=3&offset=1");
            Assert.Equal(new[] { 501, 502, 503 }, page["items"].Select(i => (int)i["id"]));
            Assert.Equal(4, (int)page["total_count"]);
            Assert.False((bool)page["has_more"]);
            // From offset 0, three doors leave 503 unread, so has_more is true.
            Assert.True((bool)_host.GetOk("/elements?category=doors&limit=3")["has_more"]);
            Assert.Equal(39, (int)_host.GetOk("/elements")["total_count"]);
        }

        [Fact]
        public void ElementDetails()
        {
            JToken door = _host.GetOk("/elements/502");
            Assert.Equal("1830 x 2134mm", (string)door["type_name"]);
            Assert.Equal("Double-Glass", (string)door["family_name"]);
            Assert.Equal("Level 1", (string)door["level"]);
            Assert.Equal("New Construction", (string)door["phase_created"]);
            // A door never demolished reports an empty string, not null.
            Assert.Equal("", (string)door["phase_demolished"]);
            Assert.Equal("Architecture", (string)door["workset"]);
            Assert.Equal("Existing", (string)_host.GetOk("/elements/401")["phase_created"]);
        }

        [Fact]
        public void ElementParametersOfInstanceAndType()
        {
            JToken parameters = _host.GetOk("/elements/400/parameters");
            JToken length = parameters["instance_parameters"].Single(p => (string)p["name"] == "Length");
            // value is in Revit internal feet and value_string in millimetres: 30 ft × 304.8 =
            // 9144 mm.
            Assert.Equal("30", (string)length["value"]);
            Assert.Equal("9144", (string)length["value_string"]);
            Assert.True((bool)length["is_read_only"]);
            Assert.Equal("dimensions", (string)length["group"]);
            JToken level = parameters["instance_parameters"].Single(p => (string)p["name"] == "Base Constraint");
            // An ElementId parameter reports the raw id 100 as its value and the level's name as
            // its display string.
            Assert.Equal(("100", "Level 1", "ElementId"), ((string)level["value"], (string)level["value_string"], (string)level["storage_type"]));
            JToken width = parameters["type_parameters"].Single(p => (string)p["name"] == "Width");
            // 0.656168 ft × 304.8 ≈ 200 mm.
            Assert.Equal(("0.656168", "200"), ((string)width["value"], (string)width["value_string"]));
            // View 800 has no element type, so its list of type parameters is empty.
            Assert.Empty(_host.GetOk("/elements/800/parameters")["type_parameters"]);
        }

        [Fact]
        public void SearchCombinesFilters()
        {
            // All filters apply together and match without regard to case ("doors", "level 1",
            // "ENTRANCE"). Only door 500 passes every one.
            JToken found = _host.GetOk("/search?category=Doors&level=level%201&name_contains=x%202134&family_contains=single&type_contains=915&parameter_name=Comments&parameter_value=ENTRANCE");
            Assert.Equal(500, (int)found["items"].Single()["id"]);
            Assert.Equal("915 x 2134mm", (string)found["items"][0]["type_name"]);
        }

        [Fact]
        public void EachSearchFilterNarrows()
        {
            // total_count counts all matches, not only the one item returned.
            Assert.Equal(39, (int)_host.GetOk("/search?limit=1")["total_count"]);
            Assert.Equal(new[] { 400, 401, 402 }, Ids("/search?category=walls"));
            Assert.Equal(new[] { 402, 503, 602, 603 }, Ids("/search?level=Level 2"));
            Assert.Equal(new[] { 600 }, Ids("/search?name_contains=reading"));
            Assert.Equal(new[] { 502 }, Ids("/search?family_contains=glass"));
            Assert.Equal(new[] { 410 }, Ids("/search?type_contains=concrete"));
            Assert.Equal(new[] { 410 }, Ids("/search?parameter_name=Structural"));
            // A display value is searched as text: 9144 mm holds 914.
            Assert.Equal(new[] { 400, 402 }, Ids("/search?parameter_name=Length&parameter_value=914"));
            // Doors carry no Department parameter, so filtering on it leaves nothing.
            Assert.Empty(Ids("/search?category=Doors&parameter_name=Department"));
        }

        [Fact]
        public void LevelComesFromTheElementsLevelParameters()
        {
            // Doors hold the schedule level, walls the reference level, floors and rooms the level.
            Assert.Equal(new[] { 400, 401, 410, 500, 501, 502, 600, 601 }, Ids("/search?level=Level 1"));
            // A view has none of those level parameters, so its level is empty.
            Assert.Equal("", (string)_host.GetOk("/elements/800")["level"]);
        }

        [Fact]
        public void LocationsInMillimetres()
        {
            // Feet are converted at 304.8 mm each: 10 ft gives 3048 and 20 ft gives 6096.
            Assert.Equal(JToken.Parse("{'kind':'point','x_mm':3048.0,'y_mm':6096.0,'z_mm':0.0}"), _host.GetOk("/elements/502")["location"]);
            // A curve location reports only its length, here 20 ft, which is 6096 mm.
            Assert.Equal(JToken.Parse("{'kind':'curve','length_mm':6096.0}"), _host.GetOk("/elements/401")["location"]);
            // An element without a location gets JSON null, not an empty object.
            Assert.Equal(JTokenType.Null, _host.GetOk("/elements/410")["location"].Type);
        }

        [Fact]
        public void SearchPages()
        {
            // Offset 2 with limit 2 gives the last two doors, and 2 + 2 = 4 means nothing is left.
            JToken page = _host.GetOk("/search?category=Doors&limit=2&offset=2");
            Assert.Equal(new[] { 502, 503 }, page["items"].Select(i => (int)i["id"]));
            Assert.Equal(4, (int)page["total_count"]);
            Assert.False((bool)page["has_more"]);
            // From offset 1, two doors stop at 502, so 503 remains and has_more is true.
            Assert.True((bool)_host.GetOk("/search?category=Doors&limit=2&offset=1")["has_more"]);
        }

        [Fact]
        public void UnknownOrNonNumericIds()
        {
            var (status, body) = _host.Get("/elements/4242");
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.Equal("Element 4242 was not found.", (string)body["error"]);
            Assert.Equal(HttpStatusCode.NotFound, _host.Get("/elements/4242/parameters").Status);
            // A non-numeric id does not match the element route at all, so it falls through to the
            // unknown-path error.
            Assert.Equal("Unknown path: /elements/abc", (string)_host.Get("/elements/abc").Body["error"]);
            // No /elements/{id}/type route exists, so even a known element answers 404.
            Assert.Equal(HttpStatusCode.NotFound, _host.Get("/elements/500/type").Status);
        }
    }
}
