using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Spaces;
using UnityEngine;
using UnityEngine.Networking;

namespace Melritec.Spaces.Platform
{
    /*
     * REST endpoints of the Spaces platform backend, relative to BaseURL (trailing slash).
     * Bodies and answers are JSON; field names are those of the nested types below. Every answer
     * is read as an ApiMessage; a non-2xx status is an error, its "message" (or "error") field
     * is passed to err. Requests carry "Authorization: Bearer <token>" when a token is known.
     *
     * User
     *   POST   auth/register                 {email}                          -> {message}
     *   POST   auth/finish-registration      {key}                            -> {message, token, app_user}
     *   POST   auth/event-login              {event_code, username, login_code} -> {message, token, app_user}
     *   POST   auth/talritro-jwt             {token}                          -> {talritro_jwt, talritro_username}
     *   POST   auth/logout                   {all_devices}                    -> {message}
     *   GET    users/me                                                       -> {app_user}
     *   PUT    users/me                      {username?, unique_username?, rpm_avatar_id?} -> {message, app_user}
     *   POST   users/validate                {username, unique_username}      -> {message, app_user} (names as the server would store them)
     *   PUT    users/me/organization         {org_name}                       -> {message, org_name}
     *   GET    users?query=…                                                  -> {app_users}
     *   POST   talritro/tracking             {data, progress, room_name, action_name, task_name, points, max_points, trys}
     *                                        (Bearer is the talritro JWT)     -> {message}
     * Content
     *   GET    content                                                        -> {content, spaces, workspaces, org_name, startRoomAssetBundleName, startRoomLoadMode}
     *   GET    content/{id}/asset-bundle                                      -> {asset_bundle_url}
     *   GET    spaces/{id}/asset-bundle                                       -> {asset_bundle_url}
     *   GET    content/{id}/thumbnail?width=…&height=…                        -> {thumbnail_url}
     *   GET    content/{id}/hash                                              -> {hash}
     *   POST   seminars/join                 {code}                           -> {message, seminar}
     * Workspaces
     *   GET    workspaces?shared=true|false                                   -> {workspaces}
     *   GET    workspaces/{id}                                                -> {workspace, app_users} (app_users: the members)
     *   POST   workspaces                    {name, description, asset_bundle_identifier} -> {message, workspace}
     *   PUT    workspaces/{id}               {name?, description?, is_public?} -> {message, workspace}
     *   DELETE workspaces/{id}                                                -> {message}
     *   PUT    workspaces/{id}/access        {add: [uuid], remove: [uuid]}    -> {message, workspace}
     *   POST   workspaces/{id}/invite-code                                    -> {message, workspace} (workspace.invite_code set)
     *   GET    invite-codes/{code}                                            -> {message, workspace}
     *   POST   workspaces/{id}/snapshot      <the snapshot JSON as is>        -> {message}
     *   GET    workspaces/{id}/snapshot                                       -> <the snapshot JSON as posted> ({data: […]})
     *   GET    templates                                                      -> {templates}
     * Media
     *   GET    media                                                          -> {media_objects: [{identifier, name, mime_type, is_public}]}
 *   GET    media/{id}                                                     -> {media_file_url}
     *   GET    media/{id}/thumbnail                                           -> {thumbnail_url}
     *   POST   media                         {name, description, file (base64)} -> {message, media_object: {identifier}}
     *   PUT    media/{id}                    {is_public}                      -> {message}
     *   PUT    media/{id}/preview            {preview_image (base64 PNG)}     -> {message}
     * Journal
     *   GET    journal                                                        -> {journal: {JSON}}
     *   PUT    journal                       {title, JSON}                    -> {message}
     *   GET    journal/export                                                 -> the file itself, with Content-Disposition: attachment; filename="…"
     */

    /// <summary>
    /// REST client of the Spaces platform backend. Holds the auth token and writes and clears the
    /// PlayerPrefs "Spaces.User.Email", "Spaces.User.Talritro.JWT" and "Spaces.ContentList".
    /// Methods send one request each and call ok(ApiMessage) on success or err(string) on failure,
    /// both before the returned PlatformRequest turns isDone.
    /// </summary>
    public class SpacesPlatformClient : ServerCommunicationCore
    {
        public const string PPREF_USER_EMAIL = "Spaces.User.Email";
        public const string PPREF_TALRITRO_JWT = "Spaces.User.Talritro.JWT";
        public const string PPREF_CONTENT_LIST = "Spaces.ContentList";
        /// <summary>
        /// The platform login token, kept so that a stored login survives a restart (auto login).
        /// </summary>
        public const string PPREF_AUTH_TOKEN = "Spaces.User.AuthToken";

        private static SpacesPlatformClient _instance;

        public static SpacesPlatformClient instance
        {
            get
            {
                if (_instance == null)
                    _instance = new SpacesPlatformClient();
                return _instance;
            }
        }

        /// <summary>Backend base URL with trailing slash, from the app's customization settings.</summary>
        public static string ServerBaseURL => Singleton<CustomizationLoader>.Instance.customizationSetting.ServerBaseURL;

        /// <summary>Token sent while not logged in (guest login).</summary>
        private static string DefaultAuthToken => Singleton<CustomizationLoader>.Instance.customizationSetting.defaultAuthToken;

        protected override string BaseURL => ServerBaseURL;

        private string orgName;
        private string registerEmail;

        public SpacesPlatformClient()
        {
            authToken = PlayerPrefs.GetString(PPREF_AUTH_TOKEN, null);
            if (string.IsNullOrEmpty(authToken))
                authToken = DefaultAuthToken;
        }

        #region Requests

        private PlatformRequest SendApi(string method, string path, object body, Action<ApiMessage> ok, Action<string> err,
            Action<ApiMessage, JObject> onSuccess = null)
        {
            string json = body == null ? null : body as string ?? JsonConvert.SerializeObject(body);
            return SendApi(CreateRequest(method, path, json), ok, err, onSuccess);
        }

        /// <summary>
        /// Sends a request and parses the answer into an ApiMessage; onSuccess (client bookkeeping)
        /// runs before ok.
        /// </summary>
        private PlatformRequest SendApi(UnityWebRequest www, Action<ApiMessage> ok, Action<string> err,
            Action<ApiMessage, JObject> onSuccess = null)
        {
            return Send(www, request =>
            {
                if (!request.success)
                {
                    string error = ErrorText(request.webRequest);
                    Debug.LogWarning("SpacesPlatformClient: " + www.method + " " + www.url + " failed: " + error);
                    err?.Invoke(error);
                    return;
                }

                ApiMessage msg;
                JObject raw = null;
                try
                {
                    string text = request.webRequest.downloadHandler?.text;
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        msg = new ApiMessage();
                    }
                    else
                    {
                        raw = JObject.Parse(text);
                        msg = raw.ToObject<ApiMessage>();
                    }
                }
                catch (Exception e)
                {
                    request.success = false;
                    err?.Invoke("Invalid answer from server: " + e.Message);
                    return;
                }

                onSuccess?.Invoke(msg, raw);
                ok?.Invoke(msg);
            });
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Keeps the token of a login answer in memory and in PlayerPrefs.
        /// </summary>
        private void StoreToken(JObject raw)
        {
            string token = (string)raw?["token"];
            if (string.IsNullOrEmpty(token))
                return;
            authToken = token;
            PlayerPrefs.SetString(PPREF_AUTH_TOKEN, token);
        }

        private void StoreEmail(ApiMessage msg, string fallback)
        {
            string email = msg.app_user != null && !string.IsNullOrEmpty(msg.app_user.email) ? msg.app_user.email : fallback;
            if (string.IsNullOrEmpty(email))
                return;
            PlayerPrefs.SetString(PPREF_USER_EMAIL, email);
            PlayerPrefs.Save();
        }

        #endregion Requests

        #region User

        public PlatformRequest GetUserInfo(Action<ApiMessage> ok, Action<string> err = null)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "users/me", null, ok, err, (msg, raw) =>
            {
                if (msg.app_user != null && !string.IsNullOrEmpty(msg.app_user.org_name))
                    orgName = msg.app_user.org_name;
            });
        }

        /// <summary>
        /// Changes only the given (non-null) fields of the logged-in user.
        /// </summary>
        public PlatformRequest UpdateAppUser(Action<ApiMessage> ok, Action<string> err = null, string nickName = null,
            string uniqueUsername = null, string rpmAvatarId = null)
        {
            var body = new Dictionary<string, object>();
            if (nickName != null)
                body["username"] = nickName;
            if (uniqueUsername != null)
                body["unique_username"] = uniqueUsername;
            if (rpmAvatarId != null)
                body["rpm_avatar_id"] = rpmAvatarId;
            return SendApi(UnityWebRequest.kHttpVerbPUT, "users/me", body, ok, err);
        }

        /// <summary>
        /// Asks the server for the names it would store; the answer's app_user holds them.
        /// </summary>
        public PlatformRequest ValidateAppUser(Action<ApiMessage> ok, Action<string> err, string username, string uniqueUsername)
        {
            var body = new Dictionary<string, object> { { "username", username }, { "unique_username", uniqueUsername } };
            return SendApi(UnityWebRequest.kHttpVerbPOST, "users/validate", body, ok, err);
        }

        /// <summary>
        /// Ends the session at the server and at once forgets the token, the email, the talritro
        /// JWT and the cached content list, whatever the server answers.
        /// </summary>
        public PlatformRequest Logout(bool allDevices = false)
        {
            var body = new Dictionary<string, object> { { "all_devices", allDevices } };
            PlatformRequest request = SendApi(UnityWebRequest.kHttpVerbPOST, "auth/logout", body, null, null);

            authToken = DefaultAuthToken;
            orgName = null;
            registerEmail = null;
            PlayerPrefs.DeleteKey(PPREF_AUTH_TOKEN);
            PlayerPrefs.DeleteKey(PPREF_USER_EMAIL);
            PlayerPrefs.DeleteKey(PPREF_TALRITRO_JWT);
            PlayerPrefs.DeleteKey(PPREF_CONTENT_LIST);
            PlayerPrefs.Save();
            return request;
        }

        /// <summary>
        /// Starts registration or login by email; the server mails a key for PostFinishRegistration.
        /// </summary>
        public PlatformRequest PostRegister(Action<ApiMessage> ok, Action<string> err, string email)
        {
            registerEmail = email;
            var body = new Dictionary<string, object> { { "email", email } };
            return SendApi(UnityWebRequest.kHttpVerbPOST, "auth/register", body, ok, err);
        }

        /// <summary>
        /// Ends registration with the mailed key; on success the token, "Spaces.User.Email" and the
        /// local app user are stored, so the player is no longer a guest.
        /// </summary>
        public PlatformRequest PostFinishRegistration(Action<ApiMessage> ok, Action<string> err, string key)
        {
            var body = new Dictionary<string, object> { { "key", key } };
            return SendApi(UnityWebRequest.kHttpVerbPOST, "auth/finish-registration", body, ok, err, (msg, raw) =>
            {
                StoreToken(raw);
                StoreEmail(msg, registerEmail);
                if (msg.app_user != null) LocalPlayer.Instance.SetLocalAppUser(msg.app_user);
            });
        }

        /// <summary>
        /// Logs in as event user; on success the token, "Spaces.User.Email" (the user's email,
        /// else the event username) and the local app user are stored.
        /// </summary>
        public PlatformRequest PostEventLogin(Action<ApiMessage> ok, Action<string> err, string eventCode, string username,
            string loginCode)
        {
            var body = new Dictionary<string, object>
            {
                { "event_code", eventCode }, { "username", username }, { "login_code", loginCode }
            };
            return SendApi(UnityWebRequest.kHttpVerbPOST, "auth/event-login", body, ok, err, (msg, raw) =>
            {
                StoreToken(raw);
                StoreEmail(msg, username);
                if (msg.app_user != null) LocalPlayer.Instance.SetLocalAppUser(msg.app_user);
            });
        }

        /// <summary>
        /// Trades a talritro launch token for a talritro JWT, stored in "Spaces.User.Talritro.JWT".
        /// </summary>
        public PlatformRequest PostFetchTalritroJwt(Action<ApiMessage> ok, Action<string> err, string token)
        {
            var body = new Dictionary<string, object> { { "token", token } };
            return SendApi(UnityWebRequest.kHttpVerbPOST, "auth/talritro-jwt", body, ok, err, (msg, raw) =>
            {
                if (!string.IsNullOrEmpty(msg.talritro_jwt))
                {
                    PlayerPrefs.SetString(PPREF_TALRITRO_JWT, msg.talritro_jwt);
                    PlayerPrefs.Save();
                }
            });
        }

        /// <summary>
        /// Sends one talritro tracking event, authorized by the talritro JWT instead of the token.
        /// </summary>
        public PlatformRequest PostTalritroTrackingEvent(string data, string progress, string room_name, string action_name,
            string task_name, int points, int max_points, int trys, string jwt)
        {
            var body = new Dictionary<string, object>
            {
                { "data", data }, { "progress", progress }, { "room_name", room_name }, { "action_name", action_name },
                { "task_name", task_name }, { "points", points }, { "max_points", max_points }, { "trys", trys }
            };
            UnityWebRequest www = CreateRequest(UnityWebRequest.kHttpVerbPOST, "talritro/tracking", JsonConvert.SerializeObject(body));
            if (!string.IsNullOrEmpty(jwt))
                www.SetRequestHeader("Authorization", "Bearer " + jwt);
            return SendApi(www, null, null);
        }

        public PlatformRequest SwitchOrganization(Action<ApiMessage> ok, Action<string> err, string org)
        {
            var body = new Dictionary<string, object> { { "org_name", org } };
            return SendApi(UnityWebRequest.kHttpVerbPUT, "users/me/organization", body, ok, err, (msg, raw) =>
            {
                orgName = string.IsNullOrEmpty(msg.org_name) ? org : msg.org_name;
            });
        }

        /// <summary>
        /// Organization name last reported by the platform (kept in memory).
        /// </summary>
        public string GetOrgName()
        {
            return orgName;
        }

        public void SetOrgName(string name)
        {
            orgName = name;
        }

        public PlatformRequest FindUsers(Action<ApiMessage> ok, Action<string> err, string query)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "users?query=" + Escape(query), null, ok, err);
        }

        #endregion User

        #region Content

        /// <summary>
        /// Fetches the content list; on success it is cached in "Spaces.ContentList" as
        /// {contentList, spaces, workspaces} for the next start.
        /// </summary>
        public PlatformRequest GetContent(Action<ApiMessage> ok, Action<string> err = null)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "content", null, ok, err, (msg, raw) =>
            {
                var cache = new Dictionary<string, object>
                {
                    { "contentList", msg.content ?? new Content[0] },
                    { "spaces", msg.spaces ?? new Space[0] },
                    { "workspaces", msg.workspaces ?? new Workspace[0] }
                };
                PlayerPrefs.SetString(PPREF_CONTENT_LIST, JsonConvert.SerializeObject(cache));
                PlayerPrefs.Save();
            });
        }

        public PlatformRequest GetAssetBundleURL(Action<ApiMessage> ok, Action<string> err, string id)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "content/" + Escape(id) + "/asset-bundle", null, ok, err);
        }

        public PlatformRequest GetAssetBundleURLForSpace(Action<ApiMessage> ok, Action<string> err, string id)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "spaces/" + Escape(id) + "/asset-bundle", null, ok, err);
        }

        /// <summary>
        /// Thumbnail URL of an asset bundle; width and height of 0 leave the size to the server.
        /// </summary>
        public PlatformRequest GetAssetBundleThumbnailURL(Action<ApiMessage> ok, Action<string> err = null,
            string asset_bundle_identifier = null, int width = 0, int height = 0)
        {
            string path = "content/" + Escape(asset_bundle_identifier) + "/thumbnail";
            if (width > 0 || height > 0)
                path += "?width=" + width + "&height=" + height;
            return SendApi(UnityWebRequest.kHttpVerbGET, path, null, ok, err);
        }

        /// <summary>
        /// Yields until the server has given the current hash of an asset bundle, then calls
        /// onHash with it, or onFail with the error.
        /// </summary>
        public IEnumerator GetHashForAssetBundleRoutine(Action<string> onHash, Action<string> onFail, string id)
        {
            UnityWebRequest www = CreateRequest(UnityWebRequest.kHttpVerbGET, "content/" + Escape(id) + "/hash");
            yield return www.SendWebRequest();
            while (!www.isDone)
                yield return null;

            if (www.result != UnityWebRequest.Result.Success)
            {
                onFail?.Invoke(ErrorText(www));
                yield break;
            }

            string text = www.downloadHandler?.text ?? "";
            string hash;
            try
            {
                hash = text.TrimStart().StartsWith("{") ? (string)JObject.Parse(text)["hash"] : text.Trim();
            }
            catch (Exception e)
            {
                onFail?.Invoke("Invalid answer from server: " + e.Message);
                yield break;
            }

            if (string.IsNullOrEmpty(hash))
                onFail?.Invoke("No hash for asset bundle " + id);
            else
                onHash?.Invoke(hash);
        }

        public PlatformRequest PostJoinSeminar(Action<ApiMessage> ok, Action<string> err, string code)
        {
            var body = new Dictionary<string, object> { { "code", code } };
            return SendApi(UnityWebRequest.kHttpVerbPOST, "seminars/join", body, ok, err);
        }

        #endregion Content

        #region Workspaces

        /// <summary>
        /// Own workspaces, or with shared true those shared with the user.
        /// </summary>
        public PlatformRequest GetWorkspaceList(Action<ApiMessage> ok, Action<string> err, bool shared)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "workspaces?shared=" + (shared ? "true" : "false"), null, ok, err);
        }

        public PlatformRequest GetMediaList(Action<ApiMessage> ok, Action<string> err)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "media", null, ok, err);
        }

        /// <summary>
        /// The templates a workspace can be created from.
        /// </summary>
        public PlatformRequest GetTemplates(Action<ApiMessage> ok, Action<string> err)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "templates", null, ok, err);
        }

        public PlatformRequest GetSingleWorkspaceInfo(Action<ApiMessage> ok, Action<string> err, string id)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "workspaces/" + Escape(id), null, ok, err);
        }

        public PlatformRequest CreateWorkspace(Action<ApiMessage> ok, Action<string> err, string name, string desc, string bundleId)
        {
            var body = new Dictionary<string, object>
            {
                { "name", name }, { "description", desc }, { "asset_bundle_identifier", bundleId }
            };
            return SendApi(UnityWebRequest.kHttpVerbPOST, "workspaces", body, ok, err);
        }

        public PlatformRequest DeleteWorkspace(Action<ApiMessage> ok, Action<string> err, string id)
        {
            return SendApi(UnityWebRequest.kHttpVerbDELETE, "workspaces/" + Escape(id), null, ok, err);
        }

        /// <summary>
        /// Changes only the given (non-null) values of a workspace.
        /// </summary>
        public PlatformRequest UpdateWorkspace(Action<ApiMessage> ok, Action<string> err, string id, string name, string desc,
            bool? isPublic)
        {
            var body = new Dictionary<string, object>();
            if (name != null)
                body["name"] = name;
            if (desc != null)
                body["description"] = desc;
            if (isPublic.HasValue)
                body["is_public"] = isPublic.Value;
            return SendApi(UnityWebRequest.kHttpVerbPUT, "workspaces/" + Escape(id), body, ok, err);
        }

        public PlatformRequest UpdateWorkspaceAccess(Action<ApiMessage> ok, Action<string> err, string id, string[] add,
            string[] remove)
        {
            var body = new Dictionary<string, object>
            {
                { "add", add ?? new string[0] }, { "remove", remove ?? new string[0] }
            };
            return SendApi(UnityWebRequest.kHttpVerbPUT, "workspaces/" + Escape(id) + "/access", body, ok, err);
        }

        public PlatformRequest GenerateInviteCode(Action<ApiMessage> ok, Action<string> err, string id)
        {
            return SendApi(UnityWebRequest.kHttpVerbPOST, "workspaces/" + Escape(id) + "/invite-code", "{}", ok, err);
        }

        public PlatformRequest CheckInviteCode(Action<ApiMessage> ok, Action<string> err, string code)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "invite-codes/" + Escape(code), null, ok, err);
        }

        /// <summary>
        /// Stores the snapshot JSON of a workspace as is.
        /// </summary>
        public PlatformRequest PostWorkspaceSnapshot(Action<ApiMessage> ok, Action<string> err, string wsId, string json)
        {
            return SendApi(UnityWebRequest.kHttpVerbPOST, "workspaces/" + Escape(wsId) + "/snapshot", json ?? "{}", ok, err);
        }

        /// <summary>
        /// Fetches the stored snapshot and hands it over as a WorkspaceController.WorkspaceContainer
        /// (the caller's lambda type fixes TContainer). Parsed with Newtonsoft, as WorkspaceContainer
        /// has no parameterless constructor; generic so the client builds without WorkspaceController.
        /// </summary>
        public PlatformRequest GetWorkspaceSnapshot<TContainer>(Action<TContainer> ok, Action<string> err, string wsId)
            where TContainer : class
        {
            UnityWebRequest www = CreateRequest(UnityWebRequest.kHttpVerbGET, "workspaces/" + Escape(wsId) + "/snapshot");
            return Send(www, request =>
            {
                if (!request.success)
                {
                    err?.Invoke(ErrorText(request.webRequest));
                    return;
                }

                TContainer container;
                try
                {
                    container = JsonConvert.DeserializeObject<TContainer>(request.webRequest.downloadHandler.text);
                }
                catch (Exception e)
                {
                    request.success = false;
                    err?.Invoke("Invalid snapshot from server: " + e.Message);
                    return;
                }

                if (container == null)
                {
                    request.success = false;
                    err?.Invoke("No snapshot for workspace " + wsId);
                    return;
                }
                ok?.Invoke(container);
            });
        }

        #endregion Workspaces

        #region Media

        /// <summary>
        /// Download URL of a media object, in media_file_url.
        /// </summary>
        public PlatformRequest GetMediaURL(Action<ApiMessage> ok, Action<string> err, string id)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "media/" + Escape(id), null, ok, err);
        }

        public PlatformRequest GetMediaObjectThumbnailURL(Action<ApiMessage> ok, Action<string> err, string id)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "media/" + Escape(id) + "/thumbnail", null, ok, err);
        }

        /// <summary>
        /// Uploads a file as a new media object; its identifier comes back in media_object.identifier.
        /// </summary>
        public PlatformRequest CreateMediaObject(Action<ApiMessage> ok, Action<string> err, byte[] data, string name,
            string description)
        {
            var body = new Dictionary<string, object>
            {
                { "name", name }, { "description", description }, { "file", Convert.ToBase64String(data ?? new byte[0]) }
            };
            return SendApi(UnityWebRequest.kHttpVerbPOST, "media", body, ok, err);
        }

        public PlatformRequest SetMediaObjectIsPublic(Action<ApiMessage> ok, Action<string> err, string id, bool isPublic)
        {
            var body = new Dictionary<string, object> { { "is_public", isPublic } };
            return SendApi(UnityWebRequest.kHttpVerbPUT, "media/" + Escape(id), body, ok, err);
        }

        public PlatformRequest SetMediaObjectPreviewImage(Action<ApiMessage> ok, Action<string> err, string id, byte[] png)
        {
            var body = new Dictionary<string, object> { { "preview_image", Convert.ToBase64String(png ?? new byte[0]) } };
            return SendApi(UnityWebRequest.kHttpVerbPUT, "media/" + Escape(id) + "/preview", body, ok, err);
        }

        #endregion Media

        #region Journal

        public PlatformRequest GetEventJournal(Action<ApiMessage> ok, Action<string> err)
        {
            return SendApi(UnityWebRequest.kHttpVerbGET, "journal", null, ok, err);
        }

        public PlatformRequest UpdateEventJournal(Action<ApiMessage> ok, Action<string> err, string title, string json)
        {
            var body = new Dictionary<string, object> { { "title", title }, { "JSON", json } };
            return SendApi(UnityWebRequest.kHttpVerbPUT, "journal", body, ok, err);
        }

        /// <summary>
        /// Downloads the journal export; the file (and its Content-Disposition header) is read
        /// from the returned request's webRequest.
        /// </summary>
        public PlatformRequest GetEventJournalExport(Action<string> err)
        {
            UnityWebRequest www = CreateRequest(UnityWebRequest.kHttpVerbGET, "journal/export");
            www.SetRequestHeader("Accept", "*/*");
            return Send(www, request =>
            {
                if (!request.success)
                    err?.Invoke(ErrorText(request.webRequest));
            });
        }

        #endregion Journal

        #region Data types

        [Serializable]
        public class ApiMessage
        {
            public string message;
            public string thumbnail_url;
            public string asset_bundle_url;
            public string media_file_url;
            public string org_name;
            public string startRoomAssetBundleName;
            public int startRoomLoadMode;
            public string talritro_jwt;
            public string talritro_username;

            public ApiMediaObject media_object;
            public ApiMediaObject[] media_objects;
            public ApiJournal journal;
            public ApiSeminar seminar;

            public Content[] content;
            public Space[] spaces;
            public Workspace[] workspaces;
            public Template[] templates;
            public AppUser[] app_users;

            public Workspace workspace;
            public AppUser app_user;
        }

        [Serializable]
        public class ApiMediaObject
        {
            public string identifier;
            public string name;
            public string mime_type;
            public bool is_public;
        }

        [Serializable]
        public class ApiJournal
        {
            public string JSON;
        }

        [Serializable]
        public class ApiSeminar
        {
            public string assetBundleName;
            public string locationName;
            public int assetBundleLoadMode;
            public string normcoreRoomName;
        }

        [Serializable]
        public class AppUser
        {
            public string username;
            public string unique_username;
            public string email;
            public string uuid;
            public string rpm_avatar_id;
            public string campus_identifier;
            public string org_name;
            public string org_identifier;
            public string[] member_organizations;
            public EventUser event_user;
        }

        [Serializable]
        public class EventUser
        {
            public string event_role;
            public string event_code;
            public string event_room_token;
            public string event_campus_workspace_identifier;
            public string event_campus_asset_bundle_identifier;
            public Content[] event_locations;

            public bool IsParticipant => event_role == "participant";
            public bool IsModerator => event_role == "moderator";
            public bool IsHost => event_role == "host";
        }

        [Serializable]
        public class Content
        {
            public string locationName;
            public string description;
            public string assetBundleName;
            public bool singleUserOnly;
            public int loadMode;
        }

        [Serializable]
        public class Space
        {
        }

        [Serializable]
        public class Template
        {
            public string name;
            public string description;
            public string asset_bundle_identifier;
        }

        [Serializable]
        public class Workspace
        {
            public string identifier;
            public string name;
            public string description;
            public string asset_bundle_identifier;
            public string asset_bundle_access_key;
            public bool? is_public;
            public string owner_uuid;
            public string owner_username;
            public string owner_unique_username;
            public string invite_code;
        }

        #endregion Data types
    }
}
