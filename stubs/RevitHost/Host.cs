/*
 * Stands in for Revit.exe. Opens the model file given (none: no document is open), loads each
 * add-in that a *.addin manifest in this program's folder names and calls its OnStartup, then,
 * as Revit's main thread, runs raised external events at its idle moments, looking for them
 * between short sleeps, until it is told to stop; then it calls each add-in's OnShutdown.
 * The tests run this same code on a thread of their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.UI;

namespace RevitHost
{
    public static class Host
    {
        public static void Run(string modelPath, CancellationToken stop)
        {
            var app = new UIApplication();
            if (!string.IsNullOrEmpty(modelPath))
            {
                app.OpenAndActivateDocument(modelPath);
                Console.WriteLine("Opened model: " + Path.GetFullPath(modelPath));
            }

            var controlled = new UIControlledApplication();
            var addIns = new List<IExternalApplication>();
            foreach (string manifest in Directory.GetFiles(AppContext.BaseDirectory, "*.addin"))
            {
                foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn"))
                {
                    string assemblyPath = Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly"));
                    string className = (string)addIn.Element("FullClassName");
                    var application = (IExternalApplication)Assembly.LoadFrom(assemblyPath).CreateInstance(className);
                    Result result = application.OnStartup(controlled);
                    addIns.Add(application);
                    Console.WriteLine("Loaded add-in: " + (string)addIn.Element("Name") + " (" + className + "): " + result);
                }
            }

            while (!stop.IsCancellationRequested)
            {
                stop.WaitHandle.WaitOne(10);
                ExternalEvent.RunRaised(app);
            }

            foreach (IExternalApplication application in addIns)
                application.OnShutdown(controlled);
        }

        public static void Main(string[] args)
        {
            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };
            using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
                System.Runtime.InteropServices.PosixSignal.SIGTERM, context =>
                {
                    context.Cancel = true;
                    stop.Cancel();
                });
            Run(args.Length > 0 ? args[0] : null, stop.Token);
        }
    }
}
