// Stand-in for the maker's identity service client (Melnotro.Sdk.DxpAppServer), a sign-in service
// that is not rebuilt: a session id is the GUID of an active user in IDS_USER, and the user's
// groups are his active rows in IDS_GROUPMEMBERSHIP.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Melnotro.Sdk.DxpAppServer.IDSServiceProxy;
using TasksService.Stubs;

namespace Melnotro.Sdk.DxpAppServer
{
    public class IDSClient
    {
        private const string UserColumns = "SELECT GUID, USERNAME FROM IDS_USER WHERE ACTIVE = 1";

        public IDSClient(string url)
        {
        }

        public string SessionID { get; set; }

        /// <summary>Returns null for anything but an active user's GUID.</summary>
        public IDSSession ValidateSession(string sessionId, string application)
        {
            var user = StubDatabase.Query(UserColumns + " AND GUID = @guid", ReadUser, ("guid", sessionId)).FirstOrDefault();
            return user == null ? null : new IDSSession { SessionId = sessionId, User = user };
        }

        /// <summary>
        /// Takes the prefix out of a filter of the form USERNAME.ToUpper().StartsWith("PREFIX").
        /// </summary>
        public PaginationResultOfUsers GetUsers(string filter, string orderBy, int count, int offset)
        {
            var match = Regex.Match(filter ?? string.Empty, "StartsWith\\(\"((?:[^\"]|\"\")*)\"\\)");
            var prefix = match.Success ? match.Groups[1].Value.Replace("\"\"", "\"") : string.Empty;
            var users = StubDatabase.Query(UserColumns + " AND LEFT(UPPER(USERNAME), LENGTH(@prefix)) = @prefix ORDER BY USERNAME",
                ReadUser, ("prefix", prefix));
            return new PaginationResultOfUsers { TotalRecords = users.Count, Users = users.Skip(offset).Take(count).ToArray() };
        }

        private static IDSUser ReadUser(System.Data.Common.DbDataReader reader)
        {
            var userId = reader.GetString(0);
            var groups = StubDatabase.Query("SELECT GROUPGUID FROM IDS_GROUPMEMBERSHIP WHERE ACTIVE = 1 AND USERGUID = @user",
                r => new IDSAsset { new IDSAssetProperty { Name = "GroupId", Value = r.GetString(0) } }, ("user", userId));
            var assets = new IDSAssets();
            assets.AddRange(groups);
            return new IDSUser { UserId = userId, UserName = reader.GetString(1), Groups = assets };
        }
    }

    public class IDSSession
    {
        public string SessionId { get; set; }

        public IDSUser User { get; set; }
    }

    public class IDSUser
    {
        public string UserId { get; set; }

        public string UserName { get; set; }

        public IDSAssets Groups { get; set; }

        public bool IsInGroup(string groupGuid) =>
            Groups.Any(group => group.Any(p => p.Name == "GroupId" && string.Equals(p.Value, groupGuid, System.StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The user's groups, each an asset carrying a "GroupId" property.</summary>
    public class IDSAssets : List<IDSAsset>
    {
    }

    public class IDSAsset : List<IDSAssetProperty>
    {
    }

    public class IDSAssetProperty
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }
}

namespace Melnotro.Sdk.DxpAppServer.IDSServiceProxy
{
    public class PaginationResultOfUsers
    {
        public int TotalRecords { get; set; }

        public IDSUser[] Users { get; set; }
    }
}
