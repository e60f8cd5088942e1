/*
 * Contract for a user source: table, name and id column names, user lookups, and role groups.
 */
using System.Collections.Generic;
using SELVEREN.Core.Models;

namespace SELVEREN.Core.Services
{
    public interface IUserBaseService
    {
        string TableName { get; }


        string NameField { get; }
        string IdField { get; }

        List<UserBaseView> GetAll();
        UserBaseView Get(int userId);
        List<UserBaseRoleGroup> GetRoleGroups();
    }
}
