/*
 * Describes roles as a three-level tree: a tree holds groups, each group holds roles, and every
 * node has an Id and a Caption. Values are set once in the constructors; the lists are kept as
 * passed, so later changes to them show through.
 */
using System.Collections.Generic;

namespace SELVEREN.Core.Models
{
    public class UserBaseRoleGroupTree
    {
        public UserBaseRoleGroupTree(string id, string caption, List<UserBaseRoleGroup> groups)
        {
            Id = id;
            Caption = caption;
            Groups = groups;
        }

        public string Id { get; }
        public string Caption { get; }

        public List<UserBaseRoleGroup> Groups { get; }
    }
    public class UserBaseRoleGroup
    {
        public UserBaseRoleGroup(string id, string caption, List<UserBaseRole> roles)
        {
            Id = id;
            Caption = caption;
            Roles = roles;
        }

        public string Id { get; }
        public string Caption { get; }

        public List<UserBaseRole> Roles { get; }
    }

    public class UserBaseRole
    {
        public UserBaseRole(string id, string caption)
        {
            Id = id;
            Caption = caption;
        }

        public string Id { get; }
        public string Caption { get; }
    }
}
