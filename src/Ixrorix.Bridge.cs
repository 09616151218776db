/*
 * Runs delegates on Revit's API thread for other threads and hands back their results.
 * IxrorixBridgeService creates the handler, an ExternalEvent bound to it, and an HTTP server
 * given both on the chosen port. A caller of ExecuteInRevitContext stores an action, signals
 * _requestReady, raises the external event and then blocks on _responseReady. When Revit
 * invokes Execute, it runs the action, records the result or exception and signals back.
 */
using System;
using System.Threading;
using Autodesk.Revit.UI;

namespace Ixrorix.Bridge
{
    public sealed class IxrorixBridgeService
    {
        public const int DefaultPort = 8775;

        private IxrorixHttpServer _server;
        private IxrorixExternalEventHandler _handler;
        private ExternalEvent _externalEvent;

        public int Port { get; }
        public bool IsRunning => _server != null;

        public IxrorixBridgeService(int port = DefaultPort)
        {
            Port = port;
        }

        public void Start()
        {
            // Stopping first means a second Start replaces the running server instead of leaving
            // an extra one.
            Stop();

            _handler = new IxrorixExternalEventHandler();
            _externalEvent = ExternalEvent.Create(_handler);
            _server = new IxrorixHttpServer(_handler, _externalEvent, Port);
            _server.Start();
        }

        public void Stop()
        {
            _server?.Stop();
            _server = null;
            _externalEvent = null;
            _handler = null;
        }
    }

    internal sealed class IxrorixExternalEventHandler : IExternalEventHandler
    {
        private readonly object _lock = new object();
        private readonly ManualResetEventSlim _requestReady = new ManualResetEventSlim(false);
        private readonly ManualResetEventSlim _responseReady = new ManualResetEventSlim(false);
        private Func<UIApplication, object> _pendingAction;
        private object _result;
        private Exception _error;

        public object ExecuteInRevitContext(ExternalEvent externalEvent, Func<UIApplication, object> action, int timeoutMs = 15000)
        {
            // The lock lets only one caller use the shared action, result and error fields at a
            // time. The event is raised once the action is stored, so each raise has its action.
            lock (_lock)
            {
                _pendingAction = action;
                _result = null;
                _error = null;
                _requestReady.Set();
                externalEvent.Raise();

                var completed = _responseReady.Wait(timeoutMs);
                _responseReady.Reset();

                if (!completed)
                    throw new TimeoutException("Revit did not respond in time. The model may be busy with another operation.");

                if (_error != null)
                    throw _error;

                return _result;
            }
        }

        public void Execute(UIApplication uiApp)
        {
            // Wait(0) only checks the flag, so a raise with no pending request returns at once.
            if (!_requestReady.Wait(0))
                return;

            _requestReady.Reset();

            try
            {
                _result = _pendingAction?.Invoke(uiApp);
            }
            catch (Exception ex)
            {
                _error = ex;
            }
            finally
            {
                // Set in finally so the waiting caller wakes even when the action throws.
                _responseReady.Set();
            }
        }

        public string GetName() => "Ixrorix.Bridge.ExternalEventHandler";
    }
}
