/*
 * Static helpers for the task service that build task-state rows, seed default states into an
 * empty table, query users from the identity service, record field changes for a task stream, and
 * open a data context or find the upload folder. CreateDefaultStates builds each row through
 * CreateState and commits all five with one SaveChanges. AddChanges appends to a list the caller
 * owns. No state is shared between methods; contexts and identity clients are created per call.
 */
using Melnotro.DxpAppServer.TasksService.Classes.DTO;
using Melnotro.DxpAppServer.TasksService.Classes.DTO.Enums;
using Melnotro.DxpAppServer.TasksService.Data;
using Melnotro.NetConfiguration.Classes;
using Melnotro.Sdk.DxpAppServer;
using Melnotro.VaultCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Melnotro.Sdk.DxpAppServer.IDSServiceProxy;

namespace Melnotro.DxpAppServer.TasksService.Classes
{
    public static class TasksUtils
    {
        /// <summary>
        /// One UtcNow reading feeds both timestamps, so a new row has equal created and modified
        /// times and the same user as creator and modifier.
        /// </summary>
        public static TblTaskState CreateState(int stateType, string hrid, int sorting, string userGuid)
        {
            var now = DateTime.UtcNow;

            return new TblTaskState
            {
                Hrid = hrid,
                Sorting = sorting,
                CreatedAt = now,
                CreatedByGuid = userGuid,
                LastModifiedAt = now,
                LastModifiedByGuid = userGuid,
                StateType = stateType
            };
        }

        public static void CreateDefaultStates(DataContext context, string userId)
        {
            // Seeds only when the table is completely empty; a single existing row skips all
            // seeding.
            if (!context.TblTaskStates.Any())
            {
                if (VaultUtils.IsSlaveMode)
                {
                    // We should not create tables and data - it should be cloned from Master DB.
                    return;
                }

                // Sorting restarts at 0 within each base type: New and In Progress are both base
                // type New (0, 1), and Completed, Rejected and Cancelled are Finished (0, 1, 2).
                context.TblTaskStates.Add(CreateState((int)TaskStateBaseType.New, "New", 0, userId));
                context.TblTaskStates.Add(CreateState((int)TaskStateBaseType.New, "In Progress", 1, userId));

                context.TblTaskStates.Add(CreateState((int)TaskStateBaseType.Finished, "Completed", 0, userId));
                context.TblTaskStates.Add(CreateState((int)TaskStateBaseType.Finished, "Rejected", 1, userId));
                context.TblTaskStates.Add(CreateState((int)TaskStateBaseType.Finished, "Cancelled", 2, userId));

                context.SaveChanges();
            }
        }

        public static PaginationResultOfUsers GetUsers(string username, string sessionId)
        {
            var idsClient = new IDSClient(AppsServerConfigWrapper.Instance.IndetityServiceUrl)
            {
                SessionID = sessionId
            };
            // Matches usernames starting with the input, case-insensitively by upper-casing both
            // sides; double quotes are doubled, so a"b becomes a""b inside the quoted literal.
            // Null or empty input gives an empty filter string.
            var filter = String.IsNullOrEmpty(username) ? string.Empty : $"USERNAME.ToUpper().StartsWith(\"{username.ToUpper().Replace("\"", "\"\"")}\")";
            // The filter is sent with USERNAME, 100 and 0, and the returned result is passed back
            // unchanged.
            PaginationResultOfUsers retVal = idsClient.GetUsers(filter, "USERNAME", 100, 0);

            return retVal;
        }

        /// <summary>
        /// Nothing is added for a null list or name, or when the values match; null and empty count
        /// as equal, so null to "" records nothing.
        /// </summary>
        public static void AddChanges(List<TaskStreamItemChange> changes, string name, string valueBefore, string valueAfter)
        {
            if (changes == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if ((valueBefore ?? string.Empty) == (valueAfter ?? string.Empty))
            {
                return;
            }

            // Shown as Required By Date with both sides reformatted to yyyy-MM-dd; DateTime.Parse
            // throws on a non-empty value it cannot read.
            if (name.Equals("RequiredToDate", System.StringComparison.InvariantCultureIgnoreCase))
            {
                changes.Add(new TaskStreamItemChange
                {
                    Name = "Required By Date",
                    DataBefore = string.IsNullOrEmpty(valueBefore) ? string.Empty : DateTime.Parse(valueBefore).ToString("yyyy-MM-dd"),
                    DataAfter = string.IsNullOrEmpty(valueAfter) ? string.Empty : DateTime.Parse(valueAfter).ToString("yyyy-MM-dd")
                });
                return;
            }

            if (name.Equals("TagGuid", System.StringComparison.InvariantCultureIgnoreCase))
            {
                // Not supported
                return;
            }

            // Parts, both attachment lists and Comment also produce no change entry.
            if (name.Equals("Parts", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            if (name.Equals("AttachmentsForAdd", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            if (name.Equals("AttachmentsForDelete", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            if (name.Equals("Comment", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }

            // Any other name is recorded with its raw before and after values.
            changes.Add(new TaskStreamItemChange
            {
                Name = name,
                DataBefore = valueBefore,
                DataAfter = valueAfter
            });
        }

        public static DataContext GetDataContext()
        {
            return new DataContext(AppsServerConfigWrapper.Instance.CreateConnection(true));
        }

        /// <summary>
        /// Resolves ~/Uploads/ through the current HTTP request, so it needs HttpContext.Current to
        /// be set.
        /// </summary>
        public static string GetTempStorageRoot()
        {
            return HttpContext.Current.Server.MapPath("~/Uploads/");
        }
    }
}
