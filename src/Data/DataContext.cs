/*
 * Builds the Entity Framework model that the tasks service reads and writes. The context exposes
 * sets for tasks, task stream entries, assignment rules and their groups, users, groups, folders,
 * items, revisions and lifecycle transitions. Fluent configuration classes fix each entity's key,
 * column names, lengths, required flags and table. OnModelCreating registers those configurations
 * when the model is first built. Relationships between entities are not set here; they come from
 * ForeignKey attributes on the entity classes. Database initialization is switched off, so every
 * column name below must match the existing schema or queries fail at run time.
 */
using System.Data.Entity;
using System.Data.Common;
using System.Data.Entity.ModelConfiguration;
using System;
using Melnotro.DxpAppServer.TasksService.Classes;

namespace Melnotro.DxpAppServer.TasksService.Data
{
    public class DataContext : DbContext
    {
        /// <summary>
        /// Passing true makes the context own the connection, so disposing the context also
        /// disposes the DbConnection; callers should not reuse that connection afterwards.
        /// </summary>
        public DataContext(DbConnection connection) : base(connection, true)
        {
            // With proxies off, entities are plain instances of their own classes, and the virtual
            // navigation properties (such as TblTask.AssigneeUser) are not lazy-loaded. They stay
            // null unless the query uses Include or the caller loads them explicitly. With the
            // initializer set to null, EF neither creates nor migrates tables, so the schema must
            // already exist.
            Configuration.ProxyCreationEnabled = false;

            // Disable the Update database to match the migrations C# file
            System.Data.Entity.Database.SetInitializer<DataContext>(null);
        }

        #region Table definitions

        // table definitions
        public DbSet<TblTask> TblTasks { get; set; } 
        public DbSet<TblTaskStream> TblTaskStreams { get; set; }
        public DbSet<TblTaskAssignmentRule> TblTaskAssignmentRules { get; set; }
        public DbSet<TblTaskAssignmentRuleApplience> TblTaskAssignmentRulesApplience { get; set; }
        public DbSet<TblTaskAssignmentRuleGroup> TblTaskAssignmentRuleGroups { get; set; }
        public DbSet<TblTaskAssignmentRuleGroupData> TblTaskAssignmentRuleGroupsData { get; set; }

        public DbSet<TblIdsUser> TblIdsUsers { get; set; }
        public DbSet<TblIdsGroup> TblIdsGroups { get; set; }

        public DbSet<TblAluFolder> TblAluFolders { get; set; }
        public DbSet<TblAluItem> TblAluItems { get; set; }
        public DbSet<TblAluItemRevision> TblAluItemRevisions { get; set; }
        public DbSet<TblAluLifeCycleStateTransition> TblAluLifeCycleStateTransitions { get; set; }

        /// <summary>
        /// The configurations for these two sets come from the Mapping namespace (registered in
        /// OnModelCreating below), not from the map classes in this file.
        /// </summary>
        public DbSet<TblTaskState> TblTaskStates { get; set; }
        public DbSet<TblTaskAttach> TblTaskAttachments { get; set; }
        #endregion Table definitions

        /// <summary>
        /// EF6 calls this once per context type and caches the resulting model for the life of the
        /// process, so changes here take effect only after a restart.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            
            // task specific
            modelBuilder.Configurations.Add(new TblTaskMap());
            // No DbSet exposes TblTaskLifeCycleRequest; adding its configuration here is what
            // brings that type and its TASK_LIFECYCLEREQUEST table into the model.
            modelBuilder.Configurations.Add(new TblTaskLifecycleRequestMap());
            modelBuilder.Configurations.Add(new TblTaskStreamMap());
            modelBuilder.Configurations.Add(new Mapping.TblTaskStatesMap());
            modelBuilder.Configurations.Add(new Mapping.TblTaskAttachMap());

            // task assignment rules
            modelBuilder.Configurations.Add(new TblTaskAssignmentRuleMap());
            modelBuilder.Configurations.Add(new TblTaskAssignmentRuleApplienceMap());
            modelBuilder.Configurations.Add(new TblTaskAssignmentRuleGroupMap());
            modelBuilder.Configurations.Add(new TblTaskAssignmentRuleGroupDataMap());

            //lifecycle
            modelBuilder.Configurations.Add(new TblAluLifeCycleStateTransitionMap());

            // ids
            modelBuilder.Configurations.Add(new TblIdsUserMap());
            modelBuilder.Configurations.Add(new TblIdsGroupMap());

            // objects
            modelBuilder.Configurations.Add(new TblAluFolderMap());
            modelBuilder.Configurations.Add(new TblAluItemMap());
            modelBuilder.Configurations.Add(new TblAluItemRevisionMap());
        }
    }

    public class TblTaskMap : EntityTypeConfiguration<TblTask>
    {
        /// <summary>
        /// Columns ending in GUID are char(36), which fits the 36-character text form of a GUID: 32
        /// hex digits plus 4 hyphens. Required strings are checked when SaveChanges validates the
        /// entity, so null or over-length values raise a validation exception before any SQL runs.
        /// For example, an Hrid of 161 characters fails against the limit of 160.
        /// </summary>
        public TblTaskMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.TaskType).IsRequired().HasColumnName("TASKTYPE");
            Property(m => m.CreatedByGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("CREATEDBYGUID");
            Property(m => m.CreatedAt).IsRequired().HasColumnName("CREATEDAT");
            Property(m => m.LastModifiedByGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("LASTMODIFIEDBYGUID");
            Property(m => m.LastModifiedAt).IsRequired().HasColumnName("LASTMODIFIEDAT");
            Property(m => m.ObjectGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("OBJECTGUID");
            // Left optional, so a task row can be saved with no completing user.
            Property(m => m.CompletedByGuid).HasMaxLength(36).IsFixedLength().HasColumnName("COMPLETEDBYGUID");
            Property(m => m.Hrid).IsRequired().HasMaxLength(160).HasColumnName("HRID");
            // Because the column is fixed-width, databases that pad char columns store a
            // 20-character description followed by 235 spaces; comparisons and display may need to
            // trim it.
            Property(m => m.Description).IsRequired().HasMaxLength(255).IsFixedLength().HasColumnName("DESCRIPTION");
            Property(m => m.TaskState).IsRequired().HasColumnName("TASKSTATE");
            // All three assignee columns are optional, and nothing in this mapping requires any
            // one of them to be set.
            Property(m => m.AssigneeUserGuid).HasMaxLength(36).IsFixedLength().HasColumnName("ASSIGNEEUSERGUID");
            Property(m => m.AssigneeGroupGuid).HasMaxLength(36).IsFixedLength().HasColumnName("ASSIGNEEGROUPGUID");
            Property(m => m.AssigneeRuleGroupGuid).HasMaxLength(36).IsFixedLength().HasColumnName("ASSIGNEERULEGROUPGUID");

            this.MapTableExt("TASK");
        }
    }

    public class TblTaskLifecycleRequestMap : EntityTypeConfiguration<TblTaskLifeCycleRequest>
    {
        public TblTaskLifecycleRequestMap()
        {
            // properties
            Property(m => m.TransitionGuid).HasMaxLength(36).IsFixedLength().HasColumnName("TRANSITIONGUID");

            this.MapTableExt("TASK_LIFECYCLEREQUEST");
        }
    }

    public class TblTaskStreamMap : EntityTypeConfiguration<TblTaskStream>
    {
        public TblTaskStreamMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.TaskGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("TASKGUID");
            Property(m => m.CreatedByGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("CREATEDBYGUID");
            Property(m => m.CreatedAt).IsRequired().HasColumnName("CREATEDAT");
            Property(m => m.LastModifiedByGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("LASTMODIFIEDBYGUID");
            Property(m => m.LastModifiedAt).IsRequired().HasColumnName("LASTMODIFIEDAT");
            // Text is the only optional column in the stream row; anything longer than 8000
            // characters fails validation on save.
            Property(m => m.Text).HasMaxLength(8000).HasColumnName("TEXT");

            this.MapTableExt("TASK_STREAM");
        }
    }

    public class TblTaskStreamDataMap : EntityTypeConfiguration<TblTaskStreamData>
    {
        public TblTaskStreamDataMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            // StreamGuid links each data row to the Guid of a TblTaskStream row.
            Property(m => m.StreamGuid).IsRequired().IsFixedLength().HasMaxLength(36).HasColumnName("STREAMGUID");
            Property(m => m.DataType).IsRequired().HasColumnName("DATATYPE");
            // Both before and after values are required and capped at 255 characters, so a change
            // value longer than that cannot be stored.
            Property(m => m.DataBefore).IsRequired().HasMaxLength(255).HasColumnName("DATABEFORE");
            Property(m => m.DataAfter).IsRequired().HasMaxLength(255).HasColumnName("DATAAFTER");

            this.MapTableExt("TASK_STREAM_DATA");
        }
    }

    public class TblTaskAssignmentRuleMap : EntityTypeConfiguration<TblTaskAssignmentRule>
    {
        public TblTaskAssignmentRuleMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");

            // Only the key is mapped; the rule's Appliences and Groups collections are bound
            // through ForeignKey attributes on the entity class.
            this.MapTableExt("TASK_ASSIGNMENTRULE");
        }
    }

    public class TblTaskAssignmentRuleApplienceMap : EntityTypeConfiguration<TblTaskAssignmentRuleApplience>
    {
        public TblTaskAssignmentRuleApplienceMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.AssignmentRuleGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("ASSIGNMENTRULEGUID");
            // AttrName is variable-width, but AttrValue is fixed-width 255. A stored value may
            // therefore come back padded with trailing spaces, which matters when the two are
            // compared.
            Property(m => m.AttrName).IsRequired().HasMaxLength(160).HasColumnName("ATTRNAME");
            Property(m => m.AttrValue).IsRequired().HasMaxLength(255).IsFixedLength().HasColumnName("ATTRVALUE");

            this.MapTableExt("TASK_ASSIGNMENTRULEAPPLIENCE");
        }
    }

    public class TblTaskAssignmentRuleGroupMap : EntityTypeConfiguration<TblTaskAssignmentRuleGroup>
    {
        public TblTaskAssignmentRuleGroupMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.AssignmentRuleGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("ASSIGNMENTRULEGUID");
            Property(m => m.Hrid).IsRequired().HasMaxLength(160).HasColumnName("HRID");
            // Sorting is a required int column on each rule group.
            Property(m => m.Sorting).IsRequired().HasColumnName("SORTING");

            this.MapTableExt("TASK_ASSIGNMENTRULEGROUP");
        }
    }

    public class TblTaskAssignmentRuleGroupDataMap : EntityTypeConfiguration<TblTaskAssignmentRuleGroupData>
    {
        public TblTaskAssignmentRuleGroupDataMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.AssignmentRuleGroupGuid).IsRequired().HasMaxLength(36).IsFixedLength().HasColumnName("ASSIGNMENTRULEGROUPGUID");
            // Both GUIDs are optional, so as far as this mapping goes, a row may name a user, a
            // group, both or neither.
            Property(m => m.UserGuid).HasMaxLength(36).IsFixedLength().HasColumnName("USERGUID");
            Property(m => m.GroupGuid).HasMaxLength(36).IsFixedLength().HasColumnName("GROUPGUID");

            this.MapTableExt("TASK_ASSIGNMENTRULEGROUPDATA");
        }
    }

    public class TblIdsUserMap : EntityTypeConfiguration<TblIdsUser>
    {
        public TblIdsUserMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            // No length is set here, so SaveChanges performs no length check on these name
            // columns; only a null UserName is rejected.
            Property(m => m.UserName).IsRequired().HasColumnName("USERNAME");
            Property(m => m.FirstName).HasColumnName("FIRSTNAME");
            Property(m => m.LastName).HasColumnName("LASTNAME");
            // Active is stored as an int rather than a bool, so callers compare it numerically.
            Property(m => m.Active).IsRequired().HasColumnName("ACTIVE");

            this.MapTableExt("IDS_USER");
        }
    }

    public class TblIdsGroupMap : EntityTypeConfiguration<TblIdsGroup>
    {
        public TblIdsGroupMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.Name).IsRequired().HasColumnName("NAME");
            Property(m => m.Active).IsRequired().HasColumnName("ACTIVE");

            this.MapTableExt("IDS_GROUP");
        }
    }

    public class TblAluItemRevisionMap : EntityTypeConfiguration<TblAluItemRevision>
    {
        public TblAluItemRevisionMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            // Unlike the Guid key, ItemGuid has no length or fixed-width setting, so only its
            // presence is checked on save.
            Property(m => m.ItemGuid).IsRequired().HasColumnName("ITEMGUID");
            Property(m => m.Hrid).IsRequired().HasColumnName("HRID");
            Property(m => m.RevisionId).IsRequired().HasColumnName("REVISIONID");

            this.MapTableExt("ALU_ITEMREVISION");
        }
    }

    public class TblAluItemMap : EntityTypeConfiguration<TblAluItem>
    {
        public TblAluItemMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.Hrid).IsRequired().HasColumnName("HRID");
            // FolderGuid is required, so every item must point at a folder before it can be saved.
            Property(m => m.FolderGuid).IsRequired().HasColumnName("FOLDERGUID");

            this.MapTableExt("ALU_ITEM");
        }
    }

    public class TblAluFolderMap : EntityTypeConfiguration<TblAluFolder>
    {
        public TblAluFolderMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.Hrid).IsRequired().HasColumnName("HRID");

            this.MapTableExt("ALU_FOLDER");
        }
    }

    public class TblAluLifeCycleStateTransitionMap : EntityTypeConfiguration<TblAluLifeCycleStateTransition>
    {
        public TblAluLifeCycleStateTransitionMap()
        {
            // primary key
            HasKey(m => m.Guid);

            // properties
            Property(m => m.Guid).HasMaxLength(36).IsFixedLength().HasColumnName("GUID");
            Property(m => m.Hrid).IsRequired().HasColumnName("HRID");
            Property(m => m.MenuTextFormat).IsRequired().HasColumnName("MENUTEXTFORMAT");

            this.MapTableExt("ALU_LIFECYCLESTATETRANSITION");
        }
    }
}
