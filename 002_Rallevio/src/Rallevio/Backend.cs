/*
 * Wraps the REST endpoints of two servers, the quamezo backend and the launcher backend, as static
 * methods that each return a RestClient promise instead of waiting for a result. Root URLs come
 * from a BackendSettings asset that is loaded lazily from Resources. Every request sends the same
 * DefaultHeaders, which carry the JSON content type and the app token. GET responses are parsed
 * into the nested serializable structs, whose field names must match the JSON keys. The contact
 * form posts a SendEmailRequest as its body.
 */
using System.Collections.Generic;
using Proyecto26;
using RSG;
using UnityEngine;
using UnityEngine.Networking;

namespace Rallevio
{
    public static class Backend
    {
        private static BackendSettings backendSettings;
        private static readonly string Authorization = "Authorization";
        private static readonly string Bearer = "Bearer ";
        /// <summary>
        /// Built once, when the class is first initialized, and building it loads the settings
        /// asset through BackendServerSettings. The token name and value are copied at that moment,
        /// so later edits to the asset do not reach these headers. The same dictionary instance is
        /// passed to every request.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultHeaders = new Dictionary<string, string>()
        {
            {"Content-Type", "application/json"},
            {"Accept", "application/json"},
            { BackendServerSettings.XAppTokenName, BackendServerSettings.XAppTokenValue }
        };

        /// <summary>
        /// Caches the loaded asset in backendSettings. Unity's bool check on an object is false
        /// both for null and for a destroyed object, so in either case the asset is loaded again
        /// from a Resources folder under the name BackendSettings.
        /// </summary>
        private static BackendSettings BackendServerSettings
        {
            get
            {
                if (backendSettings)
                {
                    return backendSettings;
                }
                backendSettings = Resources.Load("BackendSettings", typeof(BackendSettings)) as BackendSettings;
                return backendSettings;
            }

            set => backendSettings = value;
        }

        /// <summary>
        /// Paths are appended with no separator, so the configured URL has to end with a slash: a
        /// root ending in "api/" yields "api/getManifest". The URL is read from the asset on every
        /// access, so switching selectedBackend takes effect on the next request.
        /// </summary>
        public static string RootUrl => BackendServerSettings.GetCurrentUrl();
        /// <summary>
        /// GetCurrentUrl picks the launcher URL for any argument other than "quamezo", so this
        /// string only has to differ from that value.
        /// </summary>
        public static string LauncherRootUrl => BackendServerSettings.GetCurrentUrl("launcher");

        // the structures and methods related to the backend for quamezo

        public static IPromise<QuamezoParameter> GetQuamezoVersion()
        {
            // Fixed record id on the quamezoParameter endpoint; GetQuamezoPreviousVersion asks
            // for id 2 on the same path.
            const int id = 1;
            // Get<T> parses the JSON body into a single struct, and the returned promise rejects
            // if the request fails.
            return RestClient.Get<QuamezoParameter>(new RequestHelper
            {
                Uri = RootUrl + "quamezoParameter/" + id,
                Headers = DefaultHeaders
            });
        }

        public static IPromise<QuamezoParameter> GetQuamezoPreviousVersion()
        {
            const int id = 2;
            return RestClient.Get<QuamezoParameter>(new RequestHelper
            {
                Uri = RootUrl + "quamezoParameter/" + id,
                Headers = DefaultHeaders
            });
        }

        /// <summary>
        /// Uses the quamezo root, while GetUpdaterManifest uses the launcher root.
        /// </summary>
        public static IPromise<UpdaterManifest> GetQuamezoManifest()
        {
            return RestClient.Get<UpdaterManifest>(new RequestHelper
            {
                Uri = RootUrl + "getManifest",
                Headers = DefaultHeaders
            });
        }

        // begin : the structures and methods related to the backend for launcher
        public static IPromise<LauncherParameter> GetLauncherVersion()
        {
            return RestClient.Get<LauncherParameter>(new RequestHelper
            {
                Uri = LauncherRootUrl + "parameters/version",
                Headers = DefaultHeaders
            });
        }

        public static IPromise<LauncherParameter> GetUpdaterVersion()
        {
            return RestClient.Get<LauncherParameter>(new RequestHelper
            {
                Uri = LauncherRootUrl + "parameters/updaterVersion",
                Headers = DefaultHeaders
            });
        }

        public static IPromise<UpdaterManifest> GetUpdaterManifest()
        {
            return RestClient.Get<UpdaterManifest>(new RequestHelper
            {
                Uri = LauncherRootUrl + "getUpdaterManifest",
                Headers = DefaultHeaders
            });
        }

        /// <summary>
        /// GetArray expects the body to be a JSON array and yields one struct per element. The
        /// language id becomes a path segment, so id 3 requests "parameters/3".
        /// </summary>
        public static IPromise<LauncherParameter[]> GetLauncherParametersForLang(int languageId)
        {
            return RestClient.GetArray<LauncherParameter>(new RequestHelper
            {
                Uri = LauncherRootUrl + "parameters/" + languageId,
                Headers = DefaultHeaders
            });
        }

        public static IPromise<LauncherParameter[]> GetContactParametersForLang(int languageId)
        {
            return RestClient.GetArray<LauncherParameter>(new RequestHelper
            {
                Uri = LauncherRootUrl + "parameters/contacts/" + languageId,
                Headers = DefaultHeaders
            });
        }

        public static IPromise<LauncherMenuTab[]> GetMenuTabsForLang(int languageId)
        {
            return RestClient.GetArray<LauncherMenuTab>(new RequestHelper
            {
                Uri = LauncherRootUrl + "menuTabs/" + languageId,
                Headers = DefaultHeaders
            });
        }

        /// <summary>
        /// Takes a tab id, as found in LauncherMenuTab.id, not a language id: tab 5 requests
        /// "menuTabs/5/links".
        /// </summary>
        public static IPromise<LinkContent[]> GetLinksForTab(int tabId)
        {
            return RestClient.GetArray<LinkContent>(new RequestHelper
            {
                Uri = LauncherRootUrl + "menuTabs/" + tabId + "/links",
                Headers = DefaultHeaders
            });
        }

        public static IPromise<Media[]> GetMediasForLang(int languageId)
        {
            return RestClient.GetArray<Media>(new RequestHelper
            {
                Uri = LauncherRootUrl + "medias/" + languageId,
                Headers = DefaultHeaders
            });
        }

        /// <summary>
        /// Resolves with the raw response instead of a parsed struct. DownloadHandlerTexture
        /// decodes the body into a texture, and passing true keeps that texture readable from
        /// scripts.
        /// </summary>
        public static IPromise<ResponseHelper> DownloadMediaImage(int mediaId)
        {
            return RestClient.Get(new RequestHelper
            {
                Uri = LauncherRootUrl + "medias/image/" + mediaId,
                Headers = DefaultHeaders,
                DownloadHandler = new DownloadHandlerTexture(true)
            });
        }


        /// <summary>
        /// These structs are filled by name-based JSON parsing that matches public field names to
        /// JSON keys exactly, so renaming a field, including ui_order, breaks the mapping for that
        /// value.
        /// </summary>
        [System.Serializable]
        public struct QuamezoParameter
        {
            public string name;
            public string value;
        }

        [System.Serializable]
        public struct UpdaterManifest
        {
            public string version;
            public string url;
            /// <summary>
            /// Kept as the text the server sends; nothing in this class compares it with a
            /// downloaded file.
            /// </summary>
            public string sha256;
        }
        // end : the structures and methods related to the backend for launcher

        // begin : the structures and methods related to the contact form
        [System.Serializable]
        public struct LauncherParameter
        {
            public string name;
            public string value;
            public string type;
        }


        [System.Serializable]
        public struct Media
        {
            public int id;
            public string type;
            public string location;
            public string link;
            public int ui_order;
        }


        [System.Serializable]
        public struct LauncherMenuTab
        {
            public int id;
            public string name;
            public string type;
            public string content;
            public int ui_order;
        }



        [System.Serializable]
        public struct LinkContent
        {
            public string title;
            public string text;
            public string url;
        }



        /// <summary>
        /// Exists only as the POST body built in SendEmailToContact, and its field names become the
        /// JSON keys the server receives.
        /// </summary>
        [System.Serializable]
        private struct SendEmailRequest
        {
            public string name;
            public string email;
            public string title;
            public string content;
            public int lang;
        }


        /// <summary>
        /// Copies the arguments into a SendEmailRequest and posts it, with RestClient serializing
        /// Body to JSON. The promise resolves with the raw response, so callers must read its
        /// status or text themselves.
        /// </summary>
        public static IPromise<ResponseHelper> SendEmailToContact(string name, string email, string title,
            string content, int lang)
        {
            var sendEmailRequest = new SendEmailRequest
            {
                name = name,
                email = email,
                title = title,
                content = content,
                lang = lang
            };

            return RestClient.Post(new RequestHelper
            {
                Uri = LauncherRootUrl + "sendMessageToContact",
                Headers = DefaultHeaders,
                Body = sendEmailRequest,
            });
        }

        // END : the structures and methods related to the contact form
    }
}
