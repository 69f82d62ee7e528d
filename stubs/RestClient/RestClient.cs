// Stand-in: a replacement for the RestClient for Unity package (Proyecto26), written from its
// callers. Requests go through UnityWebRequest; promises settle in the request's completed event,
// which fires on the player loop, so every callback runs there.
using System;
using System.Collections.Generic;
using System.Text;
using RSG;
using UnityEngine;
using UnityEngine.Networking;

namespace Proyecto26
{
    public class RequestHelper
    {
        public string Uri { get; set; }
        public Dictionary<string, string> Headers { get; set; }
        /// <summary>Sent as JSON written by JsonUtility.</summary>
        public object Body { get; set; }
        /// <summary>Null means a DownloadHandlerBuffer.</summary>
        public DownloadHandler DownloadHandler { get; set; }
    }

    public class ResponseHelper
    {
        public ResponseHelper(UnityWebRequest request)
        {
            Request = request;
        }

        /// <summary>The finished request.</summary>
        public UnityWebRequest Request { get; private set; }
    }

    public static class RestClient
    {
        public static IPromise<T> Get<T>(RequestHelper options)
        {
            return Send(options, "GET", request => JsonUtility.FromJson<T>(request.downloadHandler.text));
        }

        /// <summary>
        /// JsonUtility reads objects only, so the top-level array is wrapped in an object first.
        /// </summary>
        public static IPromise<T[]> GetArray<T>(RequestHelper options)
        {
            return Send(options, "GET",
                request => JsonUtility.FromJson<ArrayWrapper<T>>("{\"Items\":" + request.downloadHandler.text + "}").Items);
        }

        public static IPromise<ResponseHelper> Get(RequestHelper options)
        {
            return Send(options, "GET", request => new ResponseHelper(request));
        }

        public static IPromise<ResponseHelper> Post(RequestHelper options)
        {
            return Send(options, "POST", request => new ResponseHelper(request));
        }

        /// <summary>
        /// Resolves with what read makes of the finished request; an HTTP or network error rejects
        /// with an exception whose Message is the request's error.
        /// </summary>
        private static IPromise<T> Send<T>(RequestHelper options, string method, Func<UnityWebRequest, T> read)
        {
            var promise = new Promise<T>();
            UnityWebRequest request;
            try
            {
                request = new UnityWebRequest(options.Uri, method);
                if (options.Body != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(options.Body)));
                }
                request.downloadHandler = options.DownloadHandler ?? new DownloadHandlerBuffer();
                if (options.Headers != null)
                {
                    foreach (KeyValuePair<string, string> header in options.Headers)
                    {
                        request.SetRequestHeader(header.Key, header.Value);
                    }
                }
                request.SendWebRequest().completed += operation =>
                {
                    if (request.result == UnityWebRequest.Result.Success) promise.Resolve(() => read(request));
                    else promise.Settle(new Exception(request.error));
                };
            }
            catch (Exception ex)
            {
                promise.Settle(ex);
            }
            return promise;
        }

        [Serializable]
        private class ArrayWrapper<T>
        {
#pragma warning disable CS0649 // set by JsonUtility
            public T[] Items;
#pragma warning restore CS0649
        }
    }
}
