/*
 * Checks each read-only model route of the bridge against the sample model, asserting exact
 * counts, orders and converted values in the JSON each route answers. All tests in ModelTests
 * share one running host through the class fixture and only send GETs, so their order does not
 * matter. ModelVariantTests instead starts a host of its own on an edited copy of the model, so
 * the edit never reaches the shared host. Names turns a JSON array into the strings of one member,
 * so a whole ordered list can be compared in one assertion.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrorix.Bridge.Tests
{
    /// <summary>
    /// xUnit builds one HostFixture for the whole class and passes it to the constructor, so every
    /// test here talks to the same host and model.
    /// </summary>
    public class ModelTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;

        public ModelTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Takes the member from each row in order; a row without that member gives null rather
        /// than throwing, so a wrong member name shows up as a list of nulls in the assertion.
        /// </summary>
        private static string[] Names(JToken rows, string member = "name") => rows.Select(r => (string)r[member]).ToArray();

        [Fact]
        public void Info()
        {
            JToken info = _host.GetOk("/model/info");
            Assert.Equal("Harbour Library", (string)info["project_name"]);
            Assert.Equal("Port Ellis Council", (string)info["client_name"]);
            Assert.Equal("2025", (string)info["revit_version"]);
            Assert.Equal(39, (int)info["element_count"]);
            Assert.True((bool)info["is_workshared"]);
        }

        [Fact]
        public void ProjectSummary()
        {
            // sample_limit=2 trims each sampled list: the model has three levels (see
            // LevelsInMillimetres) yet levels holds two, and sheets_sample keeps two of the three
            // sheets.
            JToken summary = _host.GetOk("/model/project-summary?sample_limit=2");
            Assert.Equal(new[] { "Views", "Doors" }, Names(summary["top_categories"]));
            Assert.Equal(new[] { "Level 1", "Level 2" }, Names(summary["levels"]));
            // Four warnings with three distinct descriptions means one description occurs twice,
            // and the first entry of top_descriptions is that one, with count 2.
            Assert.Equal(4, (int)summary["warnings"]["total_count"]);
            Assert.Equal(2, (int)summary["warnings"]["top_descriptions"][0]["count"]);
            Assert.Equal(1, (int)summary["links"]["loaded_count"]);
            Assert.Equal(new[] { "A101", "A102" }, Names(summary["sheets_sample"], "number"));
        }

        [Fact]
        public void HealthSummary()
        {
            JToken health = _host.GetOk("/model/health-summary");
            Assert.Equal(3, (int)health["unique_warning_descriptions"]);
            Assert.Equal(1, (int)health["empty_sheet_count"]);
            Assert.Equal(3, (int)health["schedule_count"]);
            // The signals form an ordered list; ModelVariantTests reads slot 1 by index, where
            // this model answers unloaded_links_present.
            Assert.Equal(new[] { "model_has_warnings", "unloaded_links_present", "empty_sheets_present" }, health["signals"].Values<string>());
        }

        [Fact]
        public void Categories()
        {
            JToken categories = _host.GetOk("/model/categories");
            Assert.Equal(4, (int)categories.Single(c => (string)c["name"] == "Doors")["count"]);
            // Title block types exist in the model (see Titleblocks), yet their category is not
            // listed here.
            Assert.DoesNotContain("Title Blocks", Names(categories));
        }

        [Fact]
        public void LevelsInMillimetres()
        {
            JToken levels = _host.GetOk("/model/levels");
            Assert.Equal(new[] { "Level 1", "Level 2", "Roof" }, Names(levels));
            Assert.Equal(3048.0, (double)levels[1]["elevation_mm"]);
            Assert.Equal(6096.0, (double)levels[2]["elevation_mm"]);
        }

        [Fact]
        public void RoomsInSquareMetresWithoutUnplacedOnes()
        {
            JToken rooms = _host.GetOk("/model/rooms");
            // Rooms that are not placed are left out, so three rooms remain, in this order.
            Assert.Equal(new[] { "101", "102", "201" }, Names(rooms, "number"));
            Assert.Equal(41.806, (double)rooms[0]["area_m2"]);
            Assert.Equal(26.213, (double)rooms[0]["perimeter_m"]);
            Assert.Equal("Public", (string)rooms[0]["department"]);
            Assert.Equal("Level 2", (string)rooms[2]["level"]);
            // The rooms answer is a plain array, so limit cuts it to one row without adding any
            // paging fields.
            Assert.Single(_host.GetOk("/model/rooms?limit=1"));
        }

        [Fact]
        public void Warnings()
        {
            JToken warnings = _host.GetOk("/model/warnings");
            Assert.Equal(4, (int)warnings["total_count"]);
            Assert.Equal(3, (int)warnings["unique_descriptions"]);
            Assert.StartsWith("Highlighted walls overlap", (string)warnings["by_description"][0]["description"]);
        }

        [Fact]
        public void Links()
        {
            JToken links = _host.GetOk("/model/links");
            // Link names carry the instance and location suffix, and the first link in this order
            // is the unloaded one.
            Assert.Equal(new[] { "MEP.rvt : 1 : location <Not Shared>", "Structure.rvt : 1 : location <Not Shared>" }, Names(links));
            Assert.False((bool)links[0]["loaded"]);
            Assert.True((bool)links[1]["loaded"]);
            Assert.Equal(@"C:\Projects\Harbour Library\Links\Structure.rvt", (string)links[1]["path"]);
        }

        [Fact]
        public void WorksetsOfUsersAndViews()
        {
            JToken worksets = _host.GetOk("/model/worksets");
            Assert.True((bool)worksets["is_workshared"]);
            // Worksets made for views are listed next to the user worksets, with the view's name
            // quoted in theirs.
            Assert.Equal(new[] { "Architecture", "Links", "Shared Levels and Grids", "Views \"Floor Plan: Level 1\"" }, Names(worksets["worksets"]));
            Assert.Equal("j.okafor", (string)worksets["worksets"][0]["owner"]);
        }

        [Fact]
        public void SheetsPaged()
        {
            // With offset 1 and limit 2 the page holds the second and third of three sheets;
            // has_more is false because 1 + 2 reaches total_count 3.
            JToken page = _host.GetOk("/model/sheets?limit=2&offset=1");
            Assert.Equal(new[] { "A102", "A201" }, Names(page["items"], "number"));
            Assert.Equal(3, (int)page["total_count"]);
            Assert.False((bool)page["has_more"]);
            Assert.Equal("MK", (string)_host.GetOk("/model/sheets")["items"][0]["approved_by"]);
        }

        [Fact]
        public void ViewsArePrintableNonTemplates()
        {
            JToken views = _host.GetOk("/model/views")["items"];
            // Eleven views remain once templates such as Architectural Plan and other left-out
            // views such as Door Legend are dropped; the answer is paged, so the rows sit under
            // items.
            Assert.Equal(11, views.Count());
            Assert.DoesNotContain("Architectural Plan", Names(views));
            Assert.DoesNotContain("Door Legend", Names(views));
            Assert.Equal("Level 1 Ceiling", (string)views[0]["name"]);
        }

        [Fact]
        public void SchedulesWithoutTemplates()
        {
            JToken schedules = _host.GetOk("/model/schedules")["items"];
            // Schedule templates are not listed; the revision schedule is listed first here and
            // flagged as a title block revision schedule.
            Assert.Equal(new[] { "<Revision Schedule>", "Door Schedule", "Room Schedule" }, Names(schedules));
            Assert.True((bool)schedules[0]["is_titleblock_revision_schedule"]);
        }

        [Fact]
        public void FamiliesWithPlacedCounts()
        {
            JToken families = _host.GetOk("/model/families")["families"];
            // Families come back in this order; Single-Flush has two types and three placed
            // instances.
            Assert.Equal(new[] { "Single-Flush", "Double-Glass", "A1 Metric" }, Names(families, "family_name"));
            Assert.Equal(3, (int)families[0]["placed_instance_count"]);
            Assert.Equal(2, (int)families[0]["type_count"]);
        }

        [Fact]
        public void FamilyTypesFilteredBySubstrings()
        {
            // Both filters match substrings without regard to case: door finds the Doors category
            // and single finds the Single-Flush family.
            JToken types = _host.GetOk("/model/family-types?category=door&family_name=single")["types"];
            Assert.Equal(new[] { "813 x 2134mm", "915 x 2134mm" }, Names(types, "type_name"));
            Assert.Equal(300, (int)types[0]["family_id"]);
            JToken wall = _host.GetOk("/model/family-types?category=walls")["types"].Single();
            Assert.True((bool)wall["is_system_family"]);
            // A wall type belongs to a system family, so its family_id is JSON null rather than
            // missing or zero.
            Assert.Equal(JTokenType.Null, wall["family_id"].Type);
        }

        [Fact]
        public void Titleblocks()
        {
            JToken titleblocks = _host.GetOk("/model/titleblocks");
            Assert.Equal(new[] { "A1", "A3" }, Names(titleblocks, "type_name"));
            Assert.False((bool)titleblocks[1]["is_active"]);
        }

        [Fact]
        public void NamingAuditByPrefix()
        {
            JToken audit = _host.GetOk("/model/naming-audit?prefix=level");
            // Prefixes compare without case; blank names and templates are not checked.
            string[] views = Names(audit["view_issues"]);
            // Level 1 starts with level once case is ignored, so it raises no issue, while South
            // Elevation does.
            Assert.DoesNotContain("Level 1", views);
            Assert.Contains("South Elevation", views);
            Assert.DoesNotContain("Architectural Plan", views);
            Assert.Equal(3, (int)audit["schedule_issue_count"]);
            Assert.Equal(0, (int)audit["sheet_issue_count"]);
            // Without a prefix the count is zero.
            Assert.Equal(0, (int)_host.GetOk("/model/naming-audit")["view_issue_count"]);
            // limit caps the issues returned, and view_issue_count reports the capped number, 2,
            // not the full total.
            Assert.Equal(2, (int)_host.GetOk("/model/naming-audit?prefix=level&limit=2")["view_issue_count"]);
        }

        [Fact]
        public void LimitsAreDefaultedAndCapped()
        {
            // Model list routes cap limit at 500 and turn 0 into 500, and a negative offset
            // becomes 0; /elements falls back to 50 when limit is not a number and also caps at
            // 500.
            Assert.Equal(500, (int)_host.GetOk("/model/sheets?limit=9999")["limit"]);
            Assert.Equal(500, (int)_host.GetOk("/model/views?limit=0")["limit"]);
            Assert.Equal(0, (int)_host.GetOk("/model/views?offset=-4")["offset"]);
            Assert.Equal(50, (int)_host.GetOk("/elements?limit=abc")["limit"]);
            Assert.Equal(500, (int)_host.GetOk("/elements?limit=9999")["limit"]);
        }
    }

    /// <summary>
    /// Needs a host on an edited model, so it does not use the class fixture; the using declaration
    /// disposes the host at the end of the test, which stops its main thread.
    /// </summary>
    public class ModelVariantTests
    {
        [Fact]
        public void ModelNotWorksharedAndLinksAllLoaded()
        {
            // Turning worksharing off and marking element 961 as loaded gives a model with no
            // worksets and no unloaded link.
            using var host = new HostFixture(HostFixture.ModelVariant(m =>
            {
                m["workshared"] = false;
                HostFixture.Element(m, 961)["loaded"] = true;
            }));
            JToken worksets = host.Get("/model/worksets").Body;
            Assert.False((bool)worksets["is_workshared"]);
            Assert.Empty(worksets["worksets"]);
            // Without worksharing an element reports an empty string for its workset, not null.
            Assert.Equal("", (string)host.Get("/elements/500").Body["workset"]);
            JToken health = host.Get("/model/health-summary").Body;
            Assert.Equal(0, (int)health["unloaded_link_count"]);
            // Slot 1 of the signals, unloaded_links_present on the sample model, becomes
            // all_links_loaded_or_no_links once element 961 is loaded and unloaded_link_count
            // drops to 0.
            Assert.Equal("all_links_loaded_or_no_links", (string)health["signals"][1]);
        }
    }
}
