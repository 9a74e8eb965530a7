/*
 * Entity Framework 6 fluent configurations that map entity classes to tables. Each constructor
 * declares the key, column names, required flags and length limits, then passes a table name to
 * MapTableExt. The maps hold no state. They take effect only once added to a DbModelBuilder's
 * configurations, and the model is built from them before any context based on it runs its first
 * query. Every map but TblTaskStatesMap keys on a Guid string held in 36 fixed-length characters,
 * the width of a hyphenated GUID in text; TblTaskStatesMap keys on Id instead.
 */
using System.Data.Entity.ModelConfiguration;
using Melnotro.DxpAppServer.TasksService.Classes;

namespace Melnotro.DxpAppServer.TasksService.Data.Mapping
{
	public class TblAluFolderMap: EntityTypeConfiguration<TblAluFolder>
	{
		public TblAluFolderMap()
		{
			// HasKey makes Guid the primary key that EF tracks entities by. IsFixedLength with
			// HasMaxLength(36) gives a fixed-width column such as char(36), which pads shorter
			// values with spaces.
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			// IsRequired makes HRID non-nullable in the model, so SaveChanges fails validation
			// when Hrid is null.
			Property(m => m.Hrid)
				.IsRequired()
				.HasColumnName("HRID");

			// Table naming goes through the MapTableExt extension instead of EF's ToTable, so
			// every map here shares one naming rule.
			this.MapTableExt("ALU_FOLDER");

		}
	}
	public class TblAluItemMap: EntityTypeConfiguration<TblAluItem>
	{
		public TblAluItemMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.Hrid)
				.IsRequired()
				.HasColumnName("HRID");
			// FolderGuid is required but has no length or fixed-length setting, so it keeps the
			// provider's default string column type rather than the 36-character key shape.
			Property(m => m.FolderGuid)
				.IsRequired()
				.HasColumnName("FOLDERGUID");

			this.MapTableExt("ALU_ITEM");

		}
	}
	public class TblAluItemRevisionMap: EntityTypeConfiguration<TblAluItemRevision>
	{
		public TblAluItemRevisionMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.ItemGuid)
				.IsRequired()
				.HasColumnName("ITEMGUID");
			Property(m => m.Hrid)
				.IsRequired()
				.HasColumnName("HRID");
			Property(m => m.RevisionId)
				.IsRequired()
				.HasColumnName("REVISIONID");

			this.MapTableExt("ALU_ITEMREVISION");

		}
	}
	public class TblAluLifeCycleStateTransitionMap: EntityTypeConfiguration<TblAluLifeCycleStateTransition>
	{
		public TblAluLifeCycleStateTransitionMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.Hrid)
				.IsRequired()
				.HasColumnName("HRID");
			// MENUTEXTFORMAT must be present on every transition row saved through this model.
			Property(m => m.MenuTextFormat)
				.IsRequired()
				.HasColumnName("MENUTEXTFORMAT");

			this.MapTableExt("ALU_LIFECYCLESTATETRANSITION");

		}
	}
	public class TblIdsGroupMap: EntityTypeConfiguration<TblIdsGroup>
	{
		public TblIdsGroupMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.Name)
				.IsRequired()
				.HasColumnName("NAME");
			Property(m => m.Active)
				.IsRequired()
				.HasColumnName("ACTIVE");

			this.MapTableExt("IDS_GROUP");

		}
	}
	public class TblIdsUserMap: EntityTypeConfiguration<TblIdsUser>
	{
		public TblIdsUserMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.UserName)
				.IsRequired()
				.HasColumnName("USERNAME");
			// FirstName and LastName have no IsRequired, so a user row may leave them null, unlike
			// UserName and Active.
			Property(m => m.FirstName)
				.HasColumnName("FIRSTNAME");
			Property(m => m.LastName)
				.HasColumnName("LASTNAME");
			Property(m => m.Active)
				.IsRequired()
				.HasColumnName("ACTIVE");

			this.MapTableExt("IDS_USER");

		}
	}
	public class TblTaskAssignmentRuleApplienceMap: EntityTypeConfiguration<TblTaskAssignmentRuleApplience>
	{
		public TblTaskAssignmentRuleApplienceMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			// This reference has the same 36-character fixed shape as a GUID key, but no
			// relationship is configured here, so EF does not join on it by itself.
			Property(m => m.AssignmentRuleGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("ASSIGNMENTRULEGUID");
			Property(m => m.AttrName)
				.IsRequired()
				.HasMaxLength(160)
				.HasColumnName("ATTRNAME");
			// AttrValue is fixed-width at 255, so a fixed-width column stores shorter values
			// padded to 255 characters. AttrName is variable-width with a 160-character limit.
			Property(m => m.AttrValue)
				.IsRequired()
				.HasMaxLength(255)
				.IsFixedLength()
				.HasColumnName("ATTRVALUE");

			this.MapTableExt("TASK_ASSIGNMENTRULEAPPLIENCE");

		}
	}
	public class TblTaskAssignmentRuleGroupDataMap: EntityTypeConfiguration<TblTaskAssignmentRuleGroupData>
	{
		public TblTaskAssignmentRuleGroupDataMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.AssignmentRuleGroupGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("ASSIGNMENTRULEGROUPGUID");
			// UserGuid and GroupGuid are both optional, so a row can carry either one, both or
			// neither; nothing in this map requires one of them.
			Property(m => m.UserGuid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("USERGUID");
			Property(m => m.GroupGuid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GROUPGUID");

			this.MapTableExt("TASK_ASSIGNMENTRULEGROUPDATA");

		}
	}
	public class TblTaskAssignmentRuleGroupMap: EntityTypeConfiguration<TblTaskAssignmentRuleGroup>
	{
		public TblTaskAssignmentRuleGroupMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.AssignmentRuleGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("ASSIGNMENTRULEGUID");
			Property(m => m.Hrid)
				.IsRequired()
				.HasMaxLength(160)
				.HasColumnName("HRID");
			// Sorting is required. It is the only ordering value this map declares for the rule's
			// groups.
			Property(m => m.Sorting)
				.IsRequired()
				.HasColumnName("SORTING");

			this.MapTableExt("TASK_ASSIGNMENTRULEGROUP");
		}
	}
	public class TblTaskAssignmentRuleMap: EntityTypeConfiguration<TblTaskAssignmentRule>
	{
		public TblTaskAssignmentRuleMap()
		{
			// Only the key is configured, so the entity's other properties take EF's default
			// column names and types.
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");

			this.MapTableExt("TASK_ASSIGNMENTRULE");

		}
	}
	public class TblTaskAttachMap: EntityTypeConfiguration<TblTaskAttach>
	{
		public TblTaskAttachMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			// Hrid is optional here. Download in AttachmentsController uses it as the download
			// file name and passes it to GetContentTypeByFileName, so that name may be null.
			Property(m => m.Hrid)
				.HasMaxLength(255)
				.IsFixedLength()
				.HasColumnName("HRID");
			// AttachPath holds up to 4000 characters. Download combines it with the TasksUploads
			// data path to find the stored file.
			Property(m => m.AttachPath)
				.HasMaxLength(4000)
				.HasColumnName("ATTACHPATH");
			Property(m => m.TaskGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("TASKGUID");
			// StreamGuid is optional, so an attachment row can exist without a stream entry.
			Property(m => m.StreamGuid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("STREAMGUID");
			Property(m => m.CreatedByGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("CREATEDBYGUID");
			// CreatedAt is required, so the creation time has to be set before saving.
			Property(m => m.CreatedAt)
				.IsRequired()
				.HasColumnName("CREATEDAT");

			this.MapTableExt("TASK_ATTACH");
		}
	}
	public class TblTaskStreamDataMap: EntityTypeConfiguration<TblTaskStreamData>
	{
		public TblTaskStreamDataMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			// The order of fluent calls does not matter; IsFixedLength before HasMaxLength gives
			// the same 36-character fixed column as in the other maps.
			Property(m => m.StreamGuid)
				.IsRequired()
				.IsFixedLength()
				.HasMaxLength(36)
				.HasColumnName("STREAMGUID");
			Property(m => m.DataName)
				.IsRequired()
				.HasMaxLength(64)
				.HasColumnName("DATANAME");
			// DataBefore and DataAfter are optional and capped at 512 characters, so longer
			// strings fail EF validation on SaveChanges.
			Property(m => m.DataBefore)
				.HasMaxLength(512)
				.HasColumnName("DATABEFORE");
			Property(m => m.DataAfter)
				.HasMaxLength(512)
				.HasColumnName("DATAAFTER");

			this.MapTableExt("TASK_STREAM_DATA");

		}
	}
	public class TblTaskStreamMap: EntityTypeConfiguration<TblTaskStream>
	{
		public TblTaskStreamMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.TaskGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("TASKGUID");
			Property(m => m.CreatedByGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("CREATEDBYGUID");
			Property(m => m.CreatedAt)
				.IsRequired()
				.HasColumnName("CREATEDAT");
			// The last-modified user and time are required, so every update has to set both
			// alongside the creation pair.
			Property(m => m.LastModifiedByGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("LASTMODIFIEDBYGUID");
			Property(m => m.LastModifiedAt)
				.IsRequired()
				.HasColumnName("LASTMODIFIEDAT");
			Property(m => m.Text)
				.HasMaxLength(4000)
				.HasColumnName("TEXT");

			this.MapTableExt("TASK_STREAM");

		}
	}
	public class TblTaskParamMap: EntityTypeConfiguration<TblTaskParam>
	{
		public TblTaskParamMap()
		{
			HasKey(m => m.Guid);
			Property(m => m.Guid)
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("GUID");
			Property(m => m.TaskGuid)
				.IsRequired()
				.HasMaxLength(36)
				.IsFixedLength()
				.HasColumnName("TASKGUID");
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
			// ParamName is required and limited to 255 characters. ParamValue below is optional
			// and can hold up to 4000.
			Property(m => m.ParamName)
				.IsRequired()
				.HasMaxLength(255)
				.HasColumnName("PARAMNAME");
			Property(m => m.ParamValue)
				.HasMaxLength(4000)
				.HasColumnName("PARAMVALUE");
			// IsSystem has no IsRequired, so whether it may be null follows its CLR type.
			Property(m => m.IsSystem)
				.HasColumnName("ISSYSTEM");

			this.MapTableExt("TASK_PARAM");

		}
	}
    public class TblTaskStatesMap : EntityTypeConfiguration<TblTaskState>
    {
        public TblTaskStatesMap()
        {
            // This map keys on Id rather than Guid. With no HasDatabaseGeneratedOption set, EF
            // applies its default convention for the key's type.
            HasKey(m => m.Id);
            Property(m => m.Id)
                .IsRequired()
                .HasColumnName("ID");
            Property(m => m.Hrid)
                .IsRequired()
                .HasMaxLength(255)
                .HasColumnName("HRID");
            Property(m => m.StateType)
                .IsRequired()
                .HasColumnName("STATETYPE");
            Property(m => m.Sorting)
                .IsRequired()
                .HasColumnName("SORTING");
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

            this.MapTableExt("TASK_STATE");
        }
    }
}
