using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixrorix.Bridge.Tests
{
    /// <summary>
    /// Runs the stand-in host in this process, on a thread of its own as Revit's main thread: it
    /// opens the model, loads the add-in by its manifest (IxrorixApp.OnStartup) and serves raised
    /// external events until disposed. Requests go over HTTP with the token from the token file.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public static readonly string SampleModel = Path.Combine(AppContext.BaseDirectory, "sample-model.json");
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixrorix");
        private static readonly StringWriter Screen = new StringWriter();
        private static readonly TextWriter ScreenWriter = Capture();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Thread _main;

        public HostFixture() : this(SampleModel)
        {
        }

        internal HostFixture(string modelPath)
        {
            // The host prints a line once it has started the add-in; a request sent while the
            // listener starts can hit a fault of .NET's HttpListener on Linux, so none is sent before.
            int loaded = LoadedCount();
            _main = new Thread(() => RevitHost.Host.Run(modelPath, _stop.Token)) { Name = "Revit main" };
            _main.Start();
            SpinWait.SpinUntil(() => LoadedCount() > loaded, 10000);
            Client = new HttpClient();
            Client.DefaultRequestHeaders.Add("X-Ixrorix-Token", Token);
            // One connection a request, as curl calls make.
            Client.DefaultRequestHeaders.ConnectionClose = true;
        }

        private static int LoadedCount() => ScreenText.Split("Loaded add-in:").Length;

        public HttpClient Client { get; }
        public static string Token => File.ReadAllText(Path.Combine(DataFolder, "bridge-token.txt"));

        /// <summary>What the host printed on its console, which stands for Revit's screen.</summary>
        public static string ScreenText
        {
            get
            {
                lock (ScreenWriter)
                    return Screen.ToString();
            }
        }

        public static string Url(string path) => "http://localhost:8775" + path;

        /// <summary>A copy of the sample model with a change, in a file of its own.</summary>
        public static string ModelVariant(Action<JObject> change)
        {
            JObject model = JObject.Parse(File.ReadAllText(SampleModel));
            change(model);
            string path = Path.Combine(Path.GetTempPath(), "ixrorix-model-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, model.ToString());
            return path;
        }

        public static JObject Element(JObject model, int id) =>
            (JObject)((JArray)model["elements"]).First(e => (int)e["id"] == id);

        public (HttpStatusCode Status, JToken Body) Get(string path) => Read(Client.GetAsync(Url(path)).Result);

        public (HttpStatusCode Status, JToken Body) Post(string path, object body) =>
            Read(Client.PostAsync(Url(path), new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result);

        /// <summary>A GET that must answer 200.</summary>
        public JToken GetOk(string path)
        {
            var (status, body) = Get(path);
            Assert.Equal(HttpStatusCode.OK, status);
            return body;
        }

        /// <summary>A POST that must answer 200.</summary>
        public JToken PostOk(string path, object body)
        {
            var (status, answer) = Post(path, body);
            Assert.Equal(HttpStatusCode.OK, status);
            return answer;
        }

        public static (HttpStatusCode Status, JToken Body) Read(HttpResponseMessage response) =>
            (response.StatusCode, JToken.Parse(response.Content.ReadAsStringAsync().Result));

        public void Dispose()
        {
            _stop.Cancel();
            _main.Join();
            Client?.Dispose();
        }

        private static TextWriter Capture()
        {
            TextWriter writer = TextWriter.Synchronized(Screen);
            Console.SetOut(writer);
            return writer;
        }
    }
}
