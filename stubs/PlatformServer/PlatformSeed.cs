// Stand-in for the Spaces platform backend's database: the records the server keeps in memory and
// the seed file they start from (see the README, "Stand-ins", and seed.example.json).
//
// The seed is one JSON object; every part is optional (a missing seed is an empty state):
//   guest_token    the token guests send (the app's CustomizationSetting.defaultAuthToken)
//   organizations  [{identifier, name, campus_identifier, startRoomAssetBundleName, startRoomLoadMode}]
//   users          [{uuid, email, username, unique_username, rpm_avatar_id, org_name,
//                    member_organizations: [org name], tokens: [login token]}]
//   events         [{code, org_name, room_token, campus_workspace_identifier,
//                    campus_asset_bundle_identifier, locations: [content assetBundleName],
//                    users: [{username, login_code, role (participant|moderator|host), email}]}]
//   content        [{assetBundleName, locationName, description, singleUserOnly, loadMode,
//                    bundle: scene file, thumbnail: PNG file}]
//   spaces         [{identifier, name, bundle, thumbnail}]
//   templates      [{name, description, asset_bundle_identifier}]
//   workspaces     [{identifier, name, description, asset_bundle_identifier, asset_bundle_access_key,
//                    is_public, owner, members: [user], invite_code, snapshot: {data: [...]}}]
//   media          [{identifier, name, description, mime_type, owner, is_public, file, preview}]
//   seminars       [{code, locationName, assetBundleName, assetBundleLoadMode, normcoreRoomName}]
//   journals       [{owner, title, JSON}]
//   talritro_tokens {launch token: talritro user name}, the tokens talritro launches the app with
// File names (bundle, thumbnail, file, preview) are relative to the seed file. A user reference
// (owner, members) is a user's uuid, email or unique_username. Missing uuids and identifiers are
// generated. Field names are those of the platform client's answer types where it has one.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Platform.StandIn
{
    public class PlatformSeed
    {
        public string guest_token;
        public List<Organization> organizations = new List<Organization>();
        public List<User> users = new List<User>();
        public List<Event> events = new List<Event>();
        public List<ContentItem> content = new List<ContentItem>();
        public List<SpaceItem> spaces = new List<SpaceItem>();
        public List<Template> templates = new List<Template>();
        public List<Workspace> workspaces = new List<Workspace>();
        public List<Media> media = new List<Media>();
        public List<Seminar> seminars = new List<Seminar>();
        public List<Journal> journals = new List<Journal>();
        public Dictionary<string, string> talritro_tokens = new Dictionary<string, string>();
    }

    public class Organization
    {
        public string identifier;
        public string name;
        public string campus_identifier;
        public string startRoomAssetBundleName;
        public int startRoomLoadMode;
    }

    public class User
    {
        public string uuid;
        public string email;
        public string username;
        public string unique_username;
        public string rpm_avatar_id;
        public string org_name;
        public List<string> member_organizations = new List<string>();
        public List<string> tokens = new List<string>();

        /// <summary>Set for users made from an event's users.</summary>
        [Newtonsoft.Json.JsonIgnore] public Event eventOf;
        [Newtonsoft.Json.JsonIgnore] public EventUser eventUser;
    }

    public class Event
    {
        public string code;
        public string org_name;
        public string room_token;
        public string campus_workspace_identifier;
        public string campus_asset_bundle_identifier;
        public List<string> locations = new List<string>();
        public List<EventUser> users = new List<EventUser>();
    }

    public class EventUser
    {
        public string username;
        public string login_code;
        public string role = "participant";
        public string email;
    }

    public class ContentItem
    {
        public string assetBundleName;
        public string locationName;
        public string description;
        public bool singleUserOnly;
        public int loadMode = 4;
        public string bundle;
        public string thumbnail;
    }

    public class SpaceItem
    {
        public string identifier;
        public string name;
        public string bundle;
        public string thumbnail;
    }

    public class Template
    {
        public string name;
        public string description;
        public string asset_bundle_identifier;
    }

    public class Workspace
    {
        public string identifier;
        public string name;
        public string description;
        public string asset_bundle_identifier;
        public string asset_bundle_access_key;
        public bool is_public;
        public string owner;
        public List<string> members = new List<string>();
        public string invite_code;
        public JToken snapshot;
    }

    public class Media
    {
        public string identifier;
        public string name;
        public string description;
        public string mime_type;
        public string owner;
        public bool is_public;
        public string file;
        public string preview;

        [Newtonsoft.Json.JsonIgnore] public byte[] bytes;
        [Newtonsoft.Json.JsonIgnore] public byte[] previewBytes;
    }

    public class Seminar
    {
        public string code;
        public string locationName;
        public string assetBundleName;
        public int assetBundleLoadMode = 4;
        public string normcoreRoomName;
    }

    public class Journal
    {
        public string owner;
        public string title;
        public string JSON;
    }
}
