/*
 * Builds analytics events for an installer run and posts them as JSON to a configured URL.
 * Initialize must run first: it fills the static fields that every event reads, and
 * CreateMessageJson throws until it has. Each public Send method builds a body with
 * CreateMessageJson and passes it to SendAsync, which posts it and discards any error. An event's
 * fields form an inner JSON object carried as one string inside the outer object's "events" array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Wix.ManagedBA
{
    public static class StatisticsUtility
    {
        const string SOURCE = "downloader";
        const string ANONYMOUS_ID = "anonymous";
        /// <summary>
        /// Doubled braces become literal braces, so {2} sits inside a quoted string. For example,
        /// the first array element reads "{ \"message\": \"Started Update\", ... }".
        /// </summary>
        const string JSON_PATTERN = "{{\"source\": \"{0}\", \"userId\": \"{1}\", \"events\": [\"{{ {2} }}\"]}}";
        /// <summary>
        /// Produces \"key\": \"value\" for use inside that embedded string. Text values go through
        /// Escape first.
        /// </summary>
        const string JSON_FIELD_PATTERN = "\\\"{0}\\\": \\\"{1}\\\"";
        const string JSON_FIELD_OBJECT_PATTERN = "\\\"{0}\\\": {{ {1} }}";


        private static string _statisticsUrl;
        private static bool _initialized;

        private static string _userId;
        private static string _actionType;
        private static string _installationType;
        private static bool _analyticsAccepted;
        private static Version _version;
        private static Version _previousVersion;
        private static string _osName;
        private static int _botCount;
        private static bool _installedPreviously;

        /// <summary>
        /// Set only for LaunchAction.Install, and SendSuccessEventAsync adds locale fields only
        /// when it is set.
        /// </summary>
        private static bool _isInstallAction;

        /// <summary>
        /// Assigned by callers. SendFailureEventAsync reports it when it is non-null.
        /// </summary>
        public static string LastExecutedPackage { get; set; }

        public static void Initialize(string statisticsUrl, string email, bool analyticsAccepted, LaunchAction actionType, Version version, Version previousVersion, string installationType, int botCount) {
            _statisticsUrl = statisticsUrl;
            // The encoded email is used only when analytics were accepted and encoding returns
            // non-null. Otherwise the id is "anonymous".
            _userId = analyticsAccepted ? 
                InstallUtility.EncodeIdentificationToken(email) ??
                ANONYMOUS_ID 
                : ANONYMOUS_ID;

            // Install with no previous version becomes "Installation", Install with one becomes
            // "Update", and Modify becomes "Modification". Any other action leaves _actionType as
            // it was, which is null on a first call and formats as empty text.
            if (actionType == LaunchAction.Install)
            {
                _isInstallAction = true;

                if (previousVersion == null)
                {
                    _actionType = "Installation";
                    _installedPreviously = AppUtility.WasInstalledPreviously();
                }
                else
                {
                    _actionType = "Update";
                }
            }
            else if(actionType == LaunchAction.Modify)
            {
                _actionType = "Modification";
            }

            _analyticsAccepted = analyticsAccepted;
            _installationType = installationType;
            _version = version;
            _previousVersion = previousVersion;
            _osName = ComputerUtility.GetOSName();
            _botCount = botCount;
            _initialized = true;
        }

        // fire and forget
        public async static void SendStartEventAsync()
        {
            // The message joins a fixed verb with the action label, for example "Started
            // Installation".
            await SendAsync(CreateMessageJson($"Started {_actionType}"));
        }

        // fire and forget
        public async static void SendSuccessEventAsync()
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();

            // Country and language are added for fresh installs and updates only.
            if (_isInstallAction)
            {
                fields["user.country"] = RegionInfo.CurrentRegion.TwoLetterISORegionName;
                fields["user.language"] = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            }

            await SendAsync(CreateMessageJson($"Successful {_actionType}", fields: fields));
        }

        // fire and forget
        public async static void SendFailureEventAsync(bool canceled)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            // The state names both the message and the package key, for example "Update failed"
            // with "failedPackage".
            var state = canceled ? "cancelled" : "failed";

            if (LastExecutedPackage != null)
                fields[state + "Package"] = LastExecutedPackage;

            await SendAsync(CreateMessageJson($"{_actionType} {state}", fields: fields));
        }

        // fire and forget
        public async static void SendEventAsync(string eventMessage)
        {
            // With onlyMessage set, the event carries just the message and version.
            await SendAsync(CreateMessageJson(eventMessage, onlyMessage: true));
        }

        private async static Task SendAsync(string json)
        {
            // Any exception raised while creating the client or posting is caught and dropped, so
            // a failed send never reaches the caller.
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    // The response is not read, so an HTTP error status is treated the same as
                    // success.
                    await httpClient.PostAsync(_statisticsUrl, content);
                }
            }
            catch {}
        }

        /// <summary>
        /// A value stands in a JSON string inside the event, itself a JSON string, so quotes and
        /// backslashes are escaped twice: a"b becomes a\\\"b.
        /// </summary>
        private static string Escape(string value)
        {
            // The null-conditional call lets a null value pass through unchanged, and a null then
            // formats as empty text.
            for (var i = 0; i < 2; i++)
                value = value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return value;
        }

        private static string CreateMessageJson(string eventMessage, bool onlyMessage = false, Dictionary<string, string> fields = null)
        {
            // This guard runs before any field is read, so an event built before Initialize throws
            // here.
            if (!_initialized)
            {
                throw new Exception("Statistics parameters is not initialized.");
            }

            List<string> fieldList = new List<string>();

            fieldList.Add(string.Format(JSON_FIELD_PATTERN, "message", Escape(eventMessage)));
            fieldList.Add(string.Format(JSON_FIELD_PATTERN, "version", _version));

            if (!onlyMessage)
            {
                fieldList.Add(string.Format(JSON_FIELD_PATTERN, "osName", Escape(_osName)));
                fieldList.Add(string.Format(JSON_FIELD_PATTERN, "installationType", Escape(_installationType)));
                fieldList.Add(string.Format(JSON_FIELD_PATTERN, "analyticsAccepted", _analyticsAccepted));
                fieldList.Add(string.Format(JSON_FIELD_PATTERN, "botCount", _botCount));


                // Only updates have a previous version to report.
                if (_previousVersion != null)
                {
                    fieldList.Add(string.Format(JSON_FIELD_PATTERN, "previousVersion", _previousVersion));
                }

                // This field is added only when it is true, so its value always reads True.
                if (_installedPreviously)
                {
                    fieldList.Add(string.Format(JSON_FIELD_PATTERN, "installedPreviously", _installedPreviously));
                }

                if (fields != null)
                {
                    foreach (var item in fields)
                    {
                        // Only values are escaped. Keys are inserted as given.
                        fieldList.Add(string.Format(JSON_FIELD_PATTERN, item.Key, Escape(item.Value)));
                    }
                }
            }
            // The fields are joined with ", " and placed inside the outer object together with the
            // source and user id.
            return string.Format(JSON_PATTERN, SOURCE, _userId, string.Join(", ", fieldList));
        }
    }
}
