using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Melritec.Spaces.Platform
{
    /// <summary>
    /// REST base of the platform client: builds JSON requests against a base URL, adds the bearer
    /// token it keeps and runs each request as a coroutine on a hidden runner object.
    /// </summary>
    public class ServerCommunicationCore
    {
        /// <summary>
        /// Handle of one running request. The completion handler (and with it the ok/err
        /// callbacks) runs before isDone turns true, so code waiting on isDone sees their effects.
        /// </summary>
        public class PlatformRequest
        {
            public bool isDone;
            public bool success;
            public UnityWebRequest webRequest;
            public UnityWebRequest.Result result = UnityWebRequest.Result.InProgress;

            /// <summary>
            /// Upload progress of the underlying request; reads 1 once the request is done.
            /// </summary>
            public float uploadProgress
            {
                get
                {
                    if (isDone)
                        return 1f;
                    if (webRequest == null)
                        return 0f;
                    return webRequest.uploadProgress;
                }
            }
        }

        /// <summary>
        /// Hidden object that hosts the request coroutines when no MonoBehaviour hosts the client.
        /// </summary>
        private class CoroutineRunner : MonoBehaviour
        {
        }

        private static CoroutineRunner runner;

        /// <summary>
        /// Bearer token sent with every request; null or empty sends none.
        /// </summary>
        protected string authToken;

        /// <summary>
        /// Base URL with trailing slash, e.g. "https://backend.example/api/v1/".
        /// </summary>
        protected virtual string BaseURL => "";

        /// <summary>
        /// Sets "Authorization: Bearer &lt;token&gt;" on a request, if a token is known.
        /// </summary>
        public void AddAuthTokenToRequest(UnityWebRequest www)
        {
            AddBearer(www, authToken);
        }

        protected static void AddBearer(UnityWebRequest www, string token)
        {
            if (www != null && !string.IsNullOrEmpty(token))
                www.SetRequestHeader("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// Full URL for a path relative to the base URL.
        /// </summary>
        protected string Url(string path)
        {
            string baseUrl = BaseURL ?? "";
            if (baseUrl.Length > 0 && !baseUrl.EndsWith("/"))
                baseUrl += "/";
            return baseUrl + path;
        }

        /// <summary>
        /// A request with a download buffer, the given verb and, if json is not null, a JSON body.
        /// The auth token is added.
        /// </summary>
        protected UnityWebRequest CreateRequest(string method, string path, string json = null)
        {
            UploadHandler upload = null;
            if (json != null)
            {
                upload = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                upload.contentType = "application/json";
            }
            var www = new UnityWebRequest(Url(path), method, new DownloadHandlerBuffer(), upload);
            www.SetRequestHeader("Accept", "application/json");
            AddAuthTokenToRequest(www);
            return www;
        }

        /// <summary>
        /// Sends the request on the runner; onFinished runs once the answer is in, then isDone
        /// turns true.
        /// </summary>
        protected PlatformRequest Send(UnityWebRequest www, Action<PlatformRequest> onFinished)
        {
            var request = new PlatformRequest { webRequest = www };
            GetRunner().StartCoroutine(SendRoutine(request, onFinished));
            return request;
        }

        /// <summary>
        /// Runs a routine of the client on the runner.
        /// </summary>
        protected Coroutine Run(IEnumerator routine)
        {
            return GetRunner().StartCoroutine(routine);
        }

        private static IEnumerator SendRoutine(PlatformRequest request, Action<PlatformRequest> onFinished)
        {
            UnityWebRequest www = request.webRequest;
            yield return www.SendWebRequest();
            while (!www.isDone)
                yield return null;

            // success is known to the completion handler (which may still clear it); result and
            // isDone follow the callbacks, since callers poll either of them.
            request.success = www.result == UnityWebRequest.Result.Success;
            try
            {
                onFinished?.Invoke(request);
            }
            catch (Exception e)
            {
                // A failing callback must not keep waiters hanging on isDone.
                Debug.LogException(e);
            }
            request.result = www.result;
            request.isDone = true;
        }

        private static CoroutineRunner GetRunner()
        {
            if (runner == null)
            {
                var go = new GameObject("ServerCommunicationCore");
                go.hideFlags = HideFlags.HideInHierarchy;
                UnityEngine.Object.DontDestroyOnLoad(go);
                runner = go.AddComponent<CoroutineRunner>();
            }
            return runner;
        }

        /// <summary>
        /// Readable error text of a finished request: the server's "message" if the body has one,
        /// else the transport error.
        /// </summary>
        protected static string ErrorText(UnityWebRequest www)
        {
            string body = www.downloadHandler?.text;
            if (!string.IsNullOrEmpty(body))
            {
                try
                {
                    var obj = Newtonsoft.Json.Linq.JObject.Parse(body);
                    string message = (string)obj["message"] ?? (string)obj["error"];
                    if (!string.IsNullOrEmpty(message))
                        return message;
                }
                catch (Exception)
                {
                    // Not JSON; fall back to the transport error.
                }
            }
            return string.IsNullOrEmpty(www.error) ? "Request failed (" + www.responseCode + ")" : www.error;
        }
    }
}
