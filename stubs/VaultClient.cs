// Stand-in for the maker's vault client (Melnotro.Sdk.DxpAppServer), a host program that is not
// rebuilt: it reads the vault's lifecycle states, transitions and item revisions from the vault
// tables in the same database (their extra columns and tables: stubs/vault.sql). A filter is
// GUID='x', GUID IN ('a','b') or empty for all; the guids are taken out of it and passed as
// parameters.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using TasksService.Stubs;

namespace Melnotro.Sdk.DxpAppServer
{
    public class VaultClient
    {
        public VaultClient(string url)
        {
        }

        public string SessionID { get; set; }

        public VaultLifeCycleStateTransitionList GetLifeCycleStateTransitions(string filter)
        {
            var result = new VaultLifeCycleStateTransitionList();
            result.AddRange(Select("SELECT GUID, LIFECYCLESTATEBEFOREGUID, LIFECYCLESTATEAFTERGUID, LIFECYCLEDEFINITIONGUID FROM ALU_LIFECYCLESTATETRANSITION", filter,
                r => new VaultLifeCycleStateTransition
                {
                    GUID = r.GetString(0),
                    LifeCycleStateBeforeGUID = r.GetString(1),
                    LifeCycleStateAfterGUID = r.GetString(2),
                    LifeCycleDefinitionGUID = r.GetString(3)
                }));
            return result;
        }

        public List<VaultLifeCycleState> GetLifeCycleStates(string filter) =>
            Select("SELECT GUID, HRID, LIFECYCLEDEFINITIONGUID FROM ALU_LIFECYCLESTATE", filter,
                r => new VaultLifeCycleState { GUID = r.GetString(0), HRID = r.GetString(1), LifeCycleDefinitionGUID = r.GetString(2) });

        public VaultLifeCycleState GetLifeCycleStateByGuid(string guid) =>
            GetLifeCycleStates($"GUID='{guid?.Replace("'", "''")}'").FirstOrDefault();

        public List<VaultItemRevision> GetItemRevisions(string filter) =>
            Select("SELECT GUID, LIFECYCLESTATEGUID FROM ALU_ITEMREVISION", filter,
                r => new VaultItemRevision { GUID = r.GetString(0), LifeCycleStateGUID = StubDatabase.Text(r, 1) });

        /// <summary>Moves the revision to the change's after-state.</summary>
        public void AddLifeCycleStateChange(VaultLifeCycleStateChange change)
        {
            StubDatabase.Execute("UPDATE ALU_ITEMREVISION SET LIFECYCLESTATEGUID = @state WHERE GUID = @revision",
                ("state", change.LifeCycleStateAfterGUID), ("revision", change.ItemRevisionGUID));
        }

        private static List<T> Select<T>(string sql, string filter, System.Func<DbDataReader, T> read)
        {
            if (string.IsNullOrWhiteSpace(filter))
            {
                return StubDatabase.Query(sql, read);
            }

            var guids = Regex.Matches(filter, "'((?:[^']|'')*)'").Cast<Match>().Select(m => m.Groups[1].Value.Replace("''", "'")).ToArray();
            return StubDatabase.Query(sql + " WHERE GUID = ANY(@guids)", read, ("guids", guids));
        }
    }

    public class VaultLifeCycleStateTransitionList : List<VaultLifeCycleStateTransition>
    {
    }

    public class VaultLifeCycleStateTransition
    {
        public string GUID { get; set; }

        public string LifeCycleStateBeforeGUID { get; set; }

        public string LifeCycleStateAfterGUID { get; set; }

        public string LifeCycleDefinitionGUID { get; set; }
    }

    public class VaultLifeCycleState
    {
        public string GUID { get; set; }

        public string HRID { get; set; }

        public string LifeCycleDefinitionGUID { get; set; }
    }

    public class VaultItemRevision
    {
        public string GUID { get; set; }

        public string LifeCycleStateGUID { get; set; }
    }

    public class VaultLifeCycleStateChange
    {
        public string ItemRevisionGUID { get; set; }

        public string LifeCycleStateTransitionGUID { get; set; }

        public string LifeCycleStateAfterGUID { get; set; }
    }
}
