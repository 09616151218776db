/*
 * The add-in's start. Revit reads Ixrorix.Bridge.addin, creates this class and calls OnStartup,
 * which starts the bridge service on its default port; OnShutdown stops it when Revit closes.
 */
using Autodesk.Revit.UI;

namespace Ixrorix.Bridge
{
    public sealed class IxrorixApp : IExternalApplication
    {
        private IxrorixBridgeService _service;

        public Result OnStartup(UIControlledApplication application)
        {
            _service = new IxrorixBridgeService();
            _service.Start();
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            _service?.Stop();
            _service = null;
            return Result.Succeeded;
        }
    }
}
