/*
 * Holds the base URLs of both backends for each environment, plus the app token header, in an
 * asset that Backend loads from Resources by the name BackendSettings. selectedBackend picks the
 * environment, and GetCurrentUrl maps that choice and a backend key to one URL.
 */
using UnityEngine;

namespace Rallevio
{
    [CreateAssetMenu(fileName = "BackendSettings", menuName = "Rallevio/Backend/BackendServerSettings",
        order = 1)]
    public class BackendSettings : ScriptableObject
    {
        public enum SelectedBackend
        {
            Local,
            Staging,
            Production
        };
        /// <summary>
        /// Changing this in the asset redirects every request made through Backend, because Backend
        /// asks for the URL again on each call.
        /// </summary>
        public SelectedBackend selectedBackend;
        [Header("Quamezo Backend")]
        public string LocalUrl;
        public string StagingUrl;
        public string ProductionUrl;
        [Header("Launcher Backend")]
        public string LocalLauncherUrl;
        public string StagingLauncherUrl;
        public string ProductionLauncherUrl;
        /// <summary>
        /// Backend copies this header name and value into its default headers only once, when that
        /// class is first initialized.
        /// </summary>
        public string XAppTokenName = "X-App-Token";
        public string XAppTokenValue;

        /// <summary>
        /// Only the exact string "quamezo" picks the quamezo URL; any other value, including
        /// "launcher", picks the launcher URL. A null backend throws. The configured string is
        /// returned as is, so an unset field yields an empty URL.
        /// </summary>
        public string GetCurrentUrl(string backend = "quamezo")
        {
            // Stays null if selectedBackend holds a value outside the three enum members, because
            // no case matches.
            string url = null;
            switch (selectedBackend)
            {
                case SelectedBackend.Local:
                    if (backend.Equals("quamezo"))
                    {
                        url = LocalUrl;
                    }
                    else
                    {
                        url = LocalLauncherUrl;
                    }
                    break;
                case SelectedBackend.Staging:
                    if (backend.Equals("quamezo"))
                    {
                        url = StagingUrl;
                    }
                    else
                    {
                        url = StagingLauncherUrl;
                    }
                    break;
                case SelectedBackend.Production:
                    if (backend.Equals("quamezo"))
                    {
                        url = ProductionUrl;
                    }
                    else
                    {
                        url = ProductionLauncherUrl;
                    }
                    break;
            }

            return url;
        }
    }
}
