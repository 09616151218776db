/*
 * Stands in for Revit's UI API (RevitAPIUI.dll): the application and its open document, the
 * selection, external events and the add-in interface. The host (stubs/RevitHost) runs raised
 * external events on its main thread. Zooming and opening a view print one line each on the
 * host's console, which stands for Revit's screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded,
        Failed,
        Cancelled
    }

    public enum ExternalEventRequest
    {
        Accepted,
        Pending
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class UIControlledApplication
    {
        internal UIControlledApplication()
        {
        }
    }

    public class UIApplication
    {
        internal UIApplication()
        {
        }

        public UIDocument ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Document.Open(fileName));
            return ActiveUIDocument;
        }
    }

    public class UIDocument
    {
        private View _activeView;

        internal UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Selection Selection { get; } = new Selection();

        public View ActiveView
        {
            get => _activeView;
            set
            {
                _activeView = value;
                Console.WriteLine("ActiveView: " + value.Name + " (" + value.Id.IntegerValue + ")");
            }
        }

        public void ShowElements(ICollection<ElementId> elementIds) =>
            Console.WriteLine("ShowElements: " + string.Join(", ", elementIds.Select(id => id.IntegerValue)));
    }

    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.Distinct().ToList();
    }

    public class ExternalEvent
    {
        private static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        // A raise that the host has not run yet is pending; raising it again adds no second run.
        public ExternalEventRequest Raise()
        {
            lock (Raised)
            {
                if (Raised.Contains(this))
                    return ExternalEventRequest.Pending;
                Raised.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        // Called by the host on its main thread: runs each handler raised since the last call.
        internal static void RunRaised(UIApplication app)
        {
            ExternalEvent[] due;
            lock (Raised)
            {
                due = Raised.ToArray();
                Raised.Clear();
            }
            foreach (ExternalEvent e in due)
            {
                try
                {
                    e._handler.Execute(app);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(e._handler.GetName() + " failed: " + ex.Message);
                }
            }
        }
    }
}
