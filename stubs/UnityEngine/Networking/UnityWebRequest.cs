// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity engine): GET requests through HttpClient, yieldable in coroutines.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient Client = new HttpClient();

        readonly CancellationTokenSource _cancel = new CancellationTokenSource();

        public string url { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

        /// <summary>
        /// Each call starts a fresh GET; Unity instead throws when a request is sent a second time.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation(Send());

        async Task Send()
        {
            try
            {
                using HttpResponseMessage response = await Client.GetAsync(url, _cancel.Token).ConfigureAwait(false);
                responseCode = (long)response.StatusCode;
                downloadHandler.text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}"; }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is OperationCanceledException ? "Request aborted" : e.Message;
            }
        }

        public void Dispose() => _cancel.Cancel();
    }

    public class DownloadHandler
    {
        public string text { get; internal set; } = "";
    }

    // Waits (frame by frame) until the request has finished; while it runs, a frame lasts its real step.
    public class UnityWebRequestAsyncOperation : CustomYieldInstruction
    {
        readonly Task _task;

        internal UnityWebRequestAsyncOperation(Task task) { _task = task; }

        public override bool keepWaiting => !_task.Wait(TimeSpan.FromSeconds(FrameRunner.StepSeconds));
    }
}
