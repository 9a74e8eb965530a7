/*
 * Configures how Entity Framework maps TblTask to the TASK table: Guid is the key, each property
 * gets an upper-case column name, and guid columns are fixed at 36 characters, the length of a
 * hyphenated GUID string. Required flags and maximum lengths become schema and validation rules,
 * so a Hrid over 160 characters or a Description over 4000 is rejected on save. The table name is
 * applied through MapTableExt instead of ToTable.
 */
using System.Data.Entity.ModelConfiguration;
using Melnotro.DxpAppServer.TasksService.Classes;

namespace Melnotro.DxpAppServer.TasksService.Data.Mapping
{
    public class TblTaskMap : EntityTypeConfiguration<TblTask>
    {
        public TblTaskMap()
        {
            // Primary Key
            HasKey(m => m.Guid);

            // Properties
            Property(m => m.Guid)
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("GUID");

            // TaskType and TaskState are required and have no length limit.
            Property(m => m.TaskType)
                .IsRequired()
                .HasColumnName("TASKTYPE");

            Property(m => m.CreatedByGuid)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("CREATEDBYGUID");

            Property(m => m.CreatedAt)
                .IsRequired()
                .HasColumnName("CREATEDAT");

            Property(m => m.LastModifiedByGuid)
                .IsRequired()
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("LASTMODIFIEDBYGUID");

            Property(m => m.LastModifiedAt)
                .IsRequired()
                .HasColumnName("LASTMODIFIEDAT");

            // ObjectGuid, CompletedByGuid and the three assignee guids are not marked required, so
            // these columns may hold null.
            Property(m => m.ObjectGuid)
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("OBJECTGUID");

            Property(m => m.CompletedByGuid)
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("COMPLETEDBYGUID");

            Property(m => m.Hrid)
                .IsRequired()
                .HasMaxLength(160)
                .HasColumnName("HRID");

            Property(m => m.Description)
                .HasMaxLength(4000)
                .HasColumnName("DESCRIPTION");

            Property(m => m.TaskState)
               .IsRequired()
               .HasColumnName("TASKSTATE");

            Property(m => m.AssigneeUserGuid)
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("ASSIGNEEUSERGUID");

            Property(m => m.AssigneeGroupGuid)
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("ASSIGNEEGROUPGUID");
            
            Property(m => m.AssigneeRuleGroupGuid)
                .HasMaxLength(36)
                .IsFixedLength()
                .HasColumnName("ASSIGNEERULEGROUPGUID");

            // Id is mapped only by column name; the key stays Guid.
            Property(m => m.Id)
                .HasColumnName("ID");

            // Table & Column Mapping
            this.MapTableExt("TASK");
        }
    }
}
