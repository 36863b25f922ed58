/*
 * Turns incoming HTTP requests into workflow firings. Setup copies the semicolon- or
 * comma-separated Prefixes onto a single HttpListener, and enabling starts it and launches the
 * Listen loop on the thread pool. The loop hands each received request to HandleRequestAsync on
 * its own task. That method puts the HttpListenerContext into a freshly cloned data context as
 * shared output, fires the trigger and closes the response. Teardown stops the listener.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Triggers
{
    /// <summary>
    /// A workflow trigger that initiates a workflow execution when an HTTP request is received on the specified prefixes.
    /// </summary>
    [WorkflowTaskCategory("Core Triggers")]
    [WorkflowTaskOutputDefinition(typeof(HttpListenerContext), Description = "Emits a HttpListenerContext object.",
        IsDefault = true)]
    [Description("Triggers a workflow when an HTTP request is received on the specified prefixes.")]
    public sealed class HttpListenerTrigger : WorkflowTaskTriggerBase
    {
        private readonly HttpListener _listener = new HttpListener();
        private string _prefixes = "http://localhost:8080/;";

        [Category("0 - Task Specific")]
        [DisplayName("Path")]
        [Description("The path to the file or directory to watch.")]
        public string Prefixes
        {
            get => _prefixes;
            set { SetField(ref _prefixes, value); }
        }

        public HttpListenerTrigger()
        {
            Name = "Http Listener Trigger";
        }

        protected override Task<bool> DoSetupAsync()
        {
            Logger.LogInformation("[{Trigger}] Http Listener setting up...", this);
            
            if (string.IsNullOrWhiteSpace(Prefixes))
                return Task.FromResult(false);

            _listener.Prefixes.Clear();

            foreach (string p in Prefixes.Split(new[] { ";", "," }, StringSplitOptions.RemoveEmptyEntries))
            {
                _listener.Prefixes.Add(p);
                Logger.LogDebug("[{Trigger}] Route added: {Route}", this, p);
            }

            return Task.FromResult(false);
        }

        protected override Task<bool> DoTearDownAsync()
        {
            Logger.LogInformation("[{Trigger}] Http Listener stopped...", this);
            _listener.Stop();
            return Task.FromResult(false);
        }

        protected override Task<bool> DoEnableAsync(IWorkflowDataContext context)
        {
            if (_listener != null)
            {
                Logger.LogInformation("[{Trigger}] Http Listener enabling trigger...", this);
                _listener.Start();
                
                // Run listener loop in background
                _ = Task.Run(Listen, CancellationToken);
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Listens for incoming HTTP requests and processes them.
        /// </summary>
        private void Listen()
        {
            try
            {
                Logger.LogDebug("[{Trigger}] Start listening...", this);
                
                while (!CancellationToken.IsCancellationRequested && !StopSignalReceived)
                {
                    // GetContext blocks until a request arrives, so cancellation and the stop
                    // signal are only rechecked after each request. The request task is not
                    // awaited, so the next request can be accepted while earlier ones are still in
                    // the workflow.
                    var context = _listener.GetContext();
                    _ = Task.Run(() => HandleRequestAsync(context));
                }
            }
            catch (HttpListenerException ex)
            {
                // An HttpListenerException ends the loop for good after logging; other exception
                // types are not caught here.
                Logger.LogWarning(ex, "[{Trigger}] Error occurred...", this);
            }
        }

        /// <summary>
        /// Handles an individual HTTP request/response pair.
        /// </summary>
        private void HandleRequestAsync(HttpListenerContext context)
        {
            HttpListenerRequest? request = context?.Request;
            HttpListenerResponse? response = context?.Response;
            
            try
            {
                // Emit the context to the workflow
                var dataContext = GetContext();
                // The data context comes from GetContext, a clone of the template stored by
                // EnableAsync, so concurrent requests write their HttpListenerContext into
                // separate contexts.
                this.SetOutput<HttpListenerContext>(dataContext, context, true);

                Trigger(context: dataContext);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "[{Trigger}] Error occurred in request handling...", this);
            }
            finally
            {
                try
                {
                    // Runs whether Trigger succeeded or threw; errors from closing are swallowed
                    // so they cannot escape the request task.
                    context?.Response.Close();
                }
                catch { }
            }
        }
    }
}
