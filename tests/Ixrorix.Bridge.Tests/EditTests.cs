/*
 * Exercises the bridge's write endpoints against a host running the sample model: each change is
 * first sent as a preview, then committed with dry_run false and confirm true, and the result is
 * checked through the read endpoints and the last line of the write audit log. Every test in
 * EditTests shares one HostFixture instance (xUnit class fixture), so a committed change stays in
 * the model for the tests that follow. ReadOnlyModelTests starts its own host on a read-only copy
 * of the model and checks that each write endpoint refuses, while reads still answer.
 */
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixrorix.Bridge.Tests
{
    public class EditTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// Every write, preview or commit, appends one tab-separated line here; the tests read only
        /// the last line.
        /// </summary>
        private static readonly string AuditLog = Path.Combine(HostFixture.DataFolder, "logs", "write-audit.log");
        private readonly HostFixture _host;

        public EditTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Fields used: 1 is the operation, 2 the value "Harbour Library" on commits, 4 and 5 the
        /// dry_run and confirm flags as sent, and 6 the outcome ("dry_run", "committed" or
        /// "partial").
        /// </summary>
        private static string[] LastAudit() => File.ReadAllLines(AuditLog).Last().Split('\t');

        /// <summary>
        /// Sends the change first as a preview, checks that the model reads the same and that the
        /// preview was audited, then sends it with dry_run false and confirm true.
        /// </summary>
        private JToken PreviewThenCommit(string path, JObject change, string operation, string readBack)
        {
            // The read-back body is captured before the preview, so that any change the preview
            // made shows up as a difference in the next comparison.
            string before = _host.Get(readBack).Body.ToString();
            var (status, preview) = _host.Post(path, change);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)preview["dry_run"]);
            Assert.Equal(before, _host.Get(readBack).Body.ToString());
            // The audit fields picked are 1, 4, 5 and 6. A preview sent without flags logs dry_run
            // True, confirm False and outcome dry_run.
            Assert.Equal(new[] { operation, "True", "False", "dry_run" }, LastAudit().Skip(1).Take(1).Concat(LastAudit().Skip(4).Take(3)));

            // The same JObject is mutated and resent. The commit therefore carries exactly the
            // previewed change plus the two flags.
            change["dry_run"] = false;
            change["confirm"] = true;
            var (committedStatus, result) = _host.Post(path, change);
            Assert.Equal(HttpStatusCode.OK, committedStatus);
            Assert.False((bool)result["dry_run"]);
            // Fields 1, 2, 4, 5 and 6 are checked here. The flags are now the reverse of the
            // preview's, and the outcome reads committed.
            Assert.Equal(new[] { operation, "Harbour Library", "False", "True", "committed" }, LastAudit().Skip(1).Take(2).Concat(LastAudit().Skip(4).Take(3)));
            return result;
        }

        /// <summary>
        /// Single throws if the element lacks the parameter or has two with that name, so this
        /// helper also asserts that the name is unique.
        /// </summary>
        private JToken Parameter(int elementId, string name) =>
            _host.Get("/elements/" + elementId + "/parameters").Body["instance_parameters"].Single(p => (string)p["name"] == name);

        [Fact]
        public void UpdateParameter()
        {
            // The padded name " Unit Cost " must still match, so the endpoint trims parameter
            // names.
            JToken result = PreviewThenCommit("/elements/update-parameter",
                JObject.FromObject(new { element_id = 501, parameter_name = " Unit Cost ", value = "402.50" }), "update_instance_parameter", "/elements/501/parameters");
            // "402.50" is stored as the number 402.5, so both the result and the later read give
            // "402.5" rather than the text that was sent.
            Assert.Equal(("380", "402.5"), ((string)result["old_value"], (string)result["new_value"]));
            Assert.Equal("402.5", (string)Parameter(501, "Unit Cost")["value_string"]);
        }

        [Fact]
        public void BatchUpdateParameters()
        {
            // No dry_run is given, so this is a preview. It reports the current and proposed
            // values per change without writing.
            JToken preview = _host.PostOk("/elements/batch-update-parameters", new { changes = new[] { new { element_id = 502, parameter_name = "Mark", value = "D103A" } } });
            Assert.Equal(JToken.Parse("{'ok':true,'element_id':502,'parameter_name':'Mark','current_value':'D103','proposed_value':'D103A','storage_type':'String'}"), preview["results"].Single());
            // The read-back is a search page of up to 500 elements, so the preview check covers
            // the three elements being edited at once.
            JToken result = PreviewThenCommit("/elements/batch-update-parameters", JObject.FromObject(new
            {
                changes = new object[]
                {
                    new { element_id = 502, parameter_name = "Mark", value = "D103A" },
                    new { element_id = 410, parameter_name = "Structural", value = "1" },
                    new { element_id = 402, parameter_name = "Base Constraint", value = "100" }
                }
            }), "batch_update_parameters", "/search?limit=500");
            Assert.Equal(3, (int)result["changed_count"]);
            Assert.Equal("D103A", (string)Parameter(502, "Mark")["value"]);
            Assert.Equal("1", (string)Parameter(410, "Structural")["value"]);
            // Base Constraint is an ElementId parameter. Setting it to 100, the id that
            // ElementTests shows displaying as "Level 1", moves wall 402 from Level 2 to Level 1.
            Assert.Equal("Level 1", (string)_host.Get("/elements/402").Body["level"]);
        }

        [Fact]
        public void DuplicateView()
        {
            JToken result = PreviewThenCommit("/views/duplicate",
                JObject.FromObject(new { view_id = 802, new_name = "Level 1 Ceiling - Lighting", duplicate_option = "withdetailing" }), "duplicate_view", "/model/views");
            // The lower-case option "withdetailing" is accepted and echoed in its canonical
            // spelling.
            Assert.Equal("WithDetailing", (string)result["duplicate_option"]);
            JToken copy = _host.Get("/model/views").Body["items"].Single(v => (int)v["id"] == (int)result["new_view_id"]);
            // Skip(1) drops the copy's first property, its id, which is new. The remaining name,
            // view type and scale must match exactly.
            Assert.Equal(JToken.Parse("{'name':'Level 1 Ceiling - Lighting','view_type':'CeilingPlan','scale':100}"), new JObject(((JObject)copy).Properties().Skip(1)));
        }

        [Fact]
        public void RenameView()
        {
            PreviewThenCommit("/views/rename", JObject.FromObject(new { view_id = 803, new_name = " South Elevation - Main " }), "rename_view", "/model/views");
            // The leading and trailing spaces sent in new_name are trimmed, as the name read back
            // through /ui/open-view shows.
            Assert.Equal("South Elevation - Main", (string)_host.Post("/ui/open-view", new { view_id = 803 }).Body["name"]);
        }

        [Fact]
        public void RenameSheet()
        {
            JToken result = PreviewThenCommit("/sheets/rename", JObject.FromObject(new { sheet_id = 901, sheet_name = "Upper Floor Plan" }), "rename_sheet", "/model/sheets");
            // Only sheet_name was sent, so the number stays A102 on both sides of the result.
            Assert.Equal(("A102", "A102"), ((string)result["old_number"], (string)result["new_number"]));
            JToken sheet = _host.Get("/model/sheets").Body["items"].Single(s => (int)s["id"] == 901);
            Assert.Equal(("A102", "Upper Floor Plan"), ((string)sheet["number"], (string)sheet["name"]));
        }

        [Fact]
        public void RenameFamilyType()
        {
            PreviewThenCommit("/families/rename-type", JObject.FromObject(new { type_id = 312, new_name = "1800 x 2134mm" }), "rename_family_type", "/model/family-types");
            // Element 502 is an instance of type 312, so its type_name follows the rename.
            Assert.Equal("1800 x 2134mm", (string)_host.Get("/elements/502").Body["type_name"]);
        }

        [Fact]
        public void RenameFamily()
        {
            PreviewThenCommit("/families/rename", JObject.FromObject(new { family_id = 301, new_name = "Double-Glazed" }), "rename_family", "/model/families");
            // Index 1 of the families list is family 301 here. Door 502 belongs to it and reports
            // the new family name.
            Assert.Equal("Double-Glazed", (string)_host.Get("/model/families").Body["families"][1]["family_name"]);
            Assert.Equal("Double-Glazed", (string)_host.Get("/elements/502").Body["family_name"]);
        }

        [Fact]
        public void CreateSheetActivatesTheTitleblock()
        {
            JToken result = PreviewThenCommit("/sheets/create",
                JObject.FromObject(new { titleblock_type_id = 321, sheet_number = "A301", sheet_name = "Details" }), "create_sheet", "/model/titleblocks");
            JToken sheet = _host.Get("/model/sheets").Body["items"].Single(s => (string)s["number"] == "A301");
            // The new sheet carries no views yet, so view_count is 0.
            Assert.Equal(((int)result["sheet_id"], "Details", 0), ((int)sheet["id"], (string)sheet["name"], (int)sheet["view_count"]));
            // Index 1 of the titleblock list is the type 321 just used, and it is now flagged
            // active.
            Assert.True((bool)_host.Get("/model/titleblocks").Body[1]["is_active"]);
        }

        [Fact]
        public void PreviewsChangeNothing()
        {
            // confirm alone does not commit, because dry_run defaults to true. A preview therefore
            // needs no confirmation.
            JToken confirmedDryRun = _host.Post("/views/rename", new { view_id = 804, new_name = "Section B", confirm = true }).Body;
            Assert.False((bool)confirmedDryRun["requires_confirmation"]);
            // dry_run false without confirm is held back: the answer asks for confirmation and
            // reports the name still in force.
            JToken unconfirmed = _host.Post("/views/rename", new { view_id = 804, new_name = "Section B", dry_run = false }).Body;
            Assert.True((bool)unconfirmed["requires_confirmation"]);
            Assert.Equal("Section A", (string)unconfirmed["current_name"]);
            // Opening the view by its old name still finds 804, which proves that neither call
            // renamed it.
            Assert.Equal(804, (int)_host.Post("/ui/open-view", new { view_name = "Section A" }).Body["view_id"]);
        }

        [Fact]
        public void BadValuesTakenNamesAndUnknownIdsAreRefused()
        {
            // Each refusal must be a 400 with exactly the given error text.
            void Refused(string path, object body, string error)
            {
                var (status, answer) = _host.Post(path, body);
                Assert.Equal((HttpStatusCode.BadRequest, error), (status, (string)answer["error"]));
            }

            // commit.dry_run and commit.confirm are projection initializers, so the bodies below
            // get members named dry_run and confirm.
            var commit = new { dry_run = false, confirm = true };
            // This body carries no commit flags, so a read-only parameter is refused even in a
            // preview.
            Refused("/elements/update-parameter", new { element_id = 400, parameter_name = "Length", value = "3" }, "Parameter 'Length' is read-only.");
            // The next three refusals are commits that each fail a storage-type parse: integer,
            // number in internal units and element id.
            Refused("/elements/update-parameter", new { element_id = 410, parameter_name = "Structural", value = "1.5", commit.dry_run, commit.confirm }, "Value '1.5' is not a valid integer.");
            Refused("/elements/update-parameter", new { element_id = 500, parameter_name = "Unit Cost", value = "cheap", commit.dry_run, commit.confirm }, "Value 'cheap' is not a valid number in Revit internal units.");
            Refused("/elements/update-parameter", new { element_id = 500, parameter_name = "Level", value = "first", commit.dry_run, commit.confirm }, "Value 'first' is not a valid element id.");
            // None of the refused commits touched element 500: Unit Cost still holds 450.
            Assert.Equal("450", (string)Parameter(500, "Unit Cost")["value"]);
            Refused("/elements/update-parameter", new { element_id = 500, parameter_name = "Fire Rating", value = "1" }, "Parameter 'Fire Rating' was not found on element 500.");
            Refused("/elements/update-parameter", new { element_id = 4242, parameter_name = "Mark", value = "1" }, "Element 4242 was not found.");
            Refused("/elements/update-parameter", new { parameter_name = "Mark", value = "1" }, "A positive element_id is required.");

            // Name clashes ignore case: "level 2" collides with an existing view name.
            Refused("/views/duplicate", new { view_id = 800, new_name = "level 2" }, "A view named 'level 2' already exists.");
            Refused("/views/duplicate", new { view_id = 850, new_name = "Doors", duplicate_option = "AsDependent" }, "View 'Door Schedule' cannot be duplicated with option 'AsDependent'.");
            Refused("/views/duplicate", new { view_id = 800, new_name = "Plan", duplicate_option = "Twice" }, "duplicate_option must be Duplicate, WithDetailing, or AsDependent.");
            Refused("/views/rename", new { view_id = 800, new_name = "Ground Floor Plan" }, "A view named 'Ground Floor Plan' already exists.");
            // Despite the case-insensitive clash check above, this rename of view 800 is accepted.
            Assert.Equal("LEVEL 1", (string)_host.Post("/views/rename", new { view_id = 800, new_name = "LEVEL 1" }).Body["new_name"]);
            // Id 500 is a door, not a view. An id of the wrong kind is reported as not found.
            Refused("/views/rename", new { view_id = 500, new_name = "Door" }, "View 500 was not found.");
            // Sheet numbers clash regardless of case, as "a101" shows.
            Refused("/sheets/rename", new { sheet_id = 902, sheet_number = "a101" }, "A sheet numbered 'a101' already exists.");
            Refused("/sheets/rename", new { sheet_id = 800, sheet_number = "A9" }, "Sheet 800 was not found.");
            // Type names must be unique within their family, again ignoring case.
            Refused("/families/rename-type", new { type_id = 310, new_name = "813 X 2134MM" }, "A type named '813 X 2134MM' already exists in family 'Single-Flush'.");
            // Type 312 may take the type name that ElementTests reads on door 500, so the check
            // looks only inside type 312's own family.
            Assert.True((bool)_host.Post("/families/rename-type", new { type_id = 312, new_name = "915 x 2134mm" }).Body["ok"]);
            Refused("/families/rename-type", new { type_id = 500, new_name = "Door" }, "Family type 500 was not found.");
            // Family names must be unique within their category, ignoring case.
            Refused("/families/rename", new { family_id = 301, new_name = "single-flush" }, "A family named 'single-flush' already exists in category 'Doors'.");
            Assert.True((bool)_host.Post("/families/rename", new { family_id = 301, new_name = "A1 Metric" }).Body["ok"]);
            Refused("/families/rename", new { family_id = 310, new_name = "Door" }, "Family 310 was not found.");
            // "a201" clashes with an existing sheet number even though the case differs.
            Refused("/sheets/create", new { titleblock_type_id = 320, sheet_number = "a201", sheet_name = "Again" }, "A sheet numbered 'a201' already exists.");
            Refused("/sheets/create", new { titleblock_type_id = 310, sheet_number = "A999", sheet_name = "Door" }, "Titleblock type 310 was not found.");
            Refused("/sheets/create", new { titleblock_type_id = 320, sheet_number = "A999" }, "sheet_name is required.");
        }

        [Fact]
        public void ABatchCommitsItsGoodChangesAndHoldsAtMostFifty()
        {
            // A committed batch applies each change on its own merits. Here the read-only Area
            // fails while the other two changes still apply.
            JToken result = _host.Post("/elements/batch-update-parameters", new
            {
                dry_run = false,
                confirm = true,
                changes = new object[]
                {
                    new { element_id = 600, parameter_name = "Comments", value = "Refurbished" },
                    new { element_id = 600, parameter_name = "Area", value = "10" },
                    new { element_id = 601, parameter_name = "Department", value = "Administration" }
                }
            }).Body;
            // Of three changes, 2 apply and 1 fails. The failures array holds the error for the
            // rejected one.
            Assert.Equal((2, 1), ((int)result["changed_count"], (int)result["failure_count"]));
            Assert.Equal("Parameter 'Area' is read-only.", (string)result["failures"][0]["error"]);
            // A batch that commits some changes but not all is audited with outcome "partial".
            Assert.Equal("partial", LastAudit()[6]);
            Assert.Equal("Refurbished", (string)Parameter(600, "Comments")["value"]);
            Assert.Equal("Administration", (string)_host.Get("/model/rooms").Body[1]["department"]);

            // 51 copies of the same change exceed the cap of 50, so the whole call is refused
            // before anything runs.
            var tooMany = _host.Post("/elements/batch-update-parameters", new { changes = Enumerable.Repeat(new { element_id = 600, parameter_name = "Comments", value = "x" }, 51) });
            Assert.Equal((HttpStatusCode.BadRequest, "Batch update is limited to 50 changes per call."), (tooMany.Status, (string)tooMany.Body["error"]));
            Assert.Equal("At least one parameter change is required.", (string)_host.Post("/elements/batch-update-parameters", new { changes = new object[0] }).Body["error"]);
        }
    }

    /// <summary>
    /// No class fixture here. The test builds and disposes its own host so that the read-only flag
    /// cannot reach other tests.
    /// </summary>
    public class ReadOnlyModelTests
    {
        [Fact]
        public void AReadOnlyModelRefusesEveryEdit()
        {
            // The model is loaded with its read_only flag set to true, through
            // HostFixture.ModelVariant.
            using var host = new HostFixture(HostFixture.ModelVariant(m => m["read_only"] = true));
            var commit = new { dry_run = false, confirm = true };
            // Each endpoint refuses with a message naming its own kind of change. Only this first
            // call and no others carry the commit flags, so previews are refused too.
            Assert.Equal("Document is read-only; parameter updates are not allowed.", (string)host.Post("/elements/update-parameter", new { element_id = 500, parameter_name = "Mark", value = "X", commit.dry_run, commit.confirm }).Body["error"]);
            Assert.Equal("Document is read-only; parameter updates are not allowed.", (string)host.Post("/elements/batch-update-parameters", new { changes = new[] { new { element_id = 500, parameter_name = "Mark", value = "X" } } }).Body["error"]);
            Assert.Equal("Document is read-only; view changes are not allowed.", (string)host.Post("/views/duplicate", new { view_id = 800, new_name = "Copy" }).Body["error"]);
            Assert.Equal("Document is read-only; view changes are not allowed.", (string)host.Post("/views/rename", new { view_id = 800, new_name = "Copy" }).Body["error"]);
            Assert.Equal("Document is read-only; sheet changes are not allowed.", (string)host.Post("/sheets/rename", new { sheet_id = 900, sheet_name = "Copy" }).Body["error"]);
            Assert.Equal("Document is read-only; type changes are not allowed.", (string)host.Post("/families/rename-type", new { type_id = 310, new_name = "Copy" }).Body["error"]);
            Assert.Equal("Document is read-only; family changes are not allowed.", (string)host.Post("/families/rename", new { family_id = 300, new_name = "Copy" }).Body["error"]);
            Assert.Equal("Document is read-only; sheet creation is not allowed.", (string)host.Post("/sheets/create", new { titleblock_type_id = 320, sheet_number = "B1", sheet_name = "Copy" }).Body["error"]);
            // Reads still work on a read-only model: row 2 of the door schedule keeps its Mark
            // D101.
            Assert.Equal("D101", (string)host.Get("/schedule/export-json?schedule=Door Schedule").Body["rows"][2]["Mark"]);
        }
    }
}
