using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;

namespace SELVEREN.Core
{
    /// <summary>
    /// Common Extenstion with Entity Framework v6
    /// </summary>
    public static class EFExtension
    {

        /// <summary>
        /// Holds the context keys already migrated in this process, so each configuration runs its
        /// check only once.
        /// </summary>
        private static Dictionary<string, object> updated = new Dictionary<string, object>();

        /// <summary>
        /// Make update if there is any migration pending
        /// </summary>
        /// <param name="configuration"></param>
        public static void Migrate(this DbMigrationsConfiguration configuration)
        {
            var key = configuration.ContextKey;
            // Because the key is added only after Update succeeds, a failed migration is tried
            // again on the next call.
            if (updated.ContainsKey(key)) return;
            var migrator = new DbMigrator(configuration);
            if (migrator.GetPendingMigrations().Any())
                migrator.Update();
            updated.Add(key, null);
        }

        /// <summary>
        /// Mark all items in list for delete (any item added will be removed in list parameter RemovedItems)
        /// </summary>
        /// <typeparam name="T">Type of Model extends SELVEREN.Core.Models.CustomEntity</typeparam>
        /// <param name="list"></param>
        /// <param name="context"></param>
        public static void SyncDelete<T>(this CustomBindingList<T> list, DbContext context) where T : Models.CustomEntity
        {

            // Items with Id 0 were never saved, so they are skipped rather than marked Deleted.
            if (list.RemovedItems == null) return;
            // Walks backwards, though only entity states change here and the removed list itself
            // is left as it is.
            for (int i = (list.RemovedItems.Count - 1); i >= 0; i--)
                if ((int)list.RemovedItems[i].GetPropertyValue("Id") != 0)
                    context.Entry((object)list.RemovedItems[i]).State = EntityState.Deleted;
        }
        /// <summary>
        /// Mark all Insertable and UpdateAble items in list for insert or update
        /// </summary>
        /// <param name="entities"></param>
        /// <param name="context"></param>
        /// <param name="foreignKeyName"></param>
        /// <param name="foreignKeyValue"></param>
        public static void SyncAddUpdate<T>(this CustomBindingList<T> entities, DbContext context, string foreignKeyName = null, int? foreignKeyValue = null) where T : Models.CustomEntity
        {
            foreach (var e in entities)
                SyncAddUpdate(e, context, foreignKeyName, foreignKeyValue);
        }

        public static void SyncAddUpdate(this Models.CustomEntity entity, DbContext context, string foreignKeyName = null, int? foreignKeyValue = null)
        {
            // Fills the foreign key only when it is still 0, so a child added under a new parent
            // gets the parent's id while existing links are kept; the property must be an int.
            if (foreignKeyName != null && (int)entity.GetPropertyValue(foreignKeyName) == 0)
                entity.SetPropertyValueByName(foreignKeyName, foreignKeyValue);

            // Skips an entity already marked Deleted, so a later add or update pass cannot undo
            // SyncDelete.
            if (context.Entry<Models.CustomEntity>(entity).State == EntityState.Deleted) return;

            // Id 0 means not yet stored and becomes an insert; any other id becomes a full-row
            // update.
            context.Entry<Models.CustomEntity>(entity).State = (int)entity.GetPropertyValue("Id") == 0 ? System.Data.Entity.EntityState.Added : System.Data.Entity.EntityState.Modified;
        }





    }
}
